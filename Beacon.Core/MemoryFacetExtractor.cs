using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>Who and what a memory is about, stored as JSON on the memory.</summary>
public sealed record MemoryFacets(string? Subject, string? Occasion)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>Reads facets from memory text without AI.</summary>
public static class MemoryFacetExtractor
{
    private static readonly Regex SubjectPattern = new(
        @"\b(mom|mum|mother|dad|father|sister|brother|wife|husband|son|daughter|girlfriend|boyfriend|partner|" +
        @"fianc[ée]e?|grandma|grandmother|grandpa|grandfather|aunt|uncle|cousin|friend|boss|dog|cat|puppy|kitten)\b|" +
        @"(媽媽|妈妈|爸爸|老婆|老公|太太|先生|女朋友|男朋友|兒子|儿子|女兒|女儿|奶奶|爺爺|爷爷|姐姐|妹妹|哥哥|弟弟|朋友|老闆|老板|狗|貓|猫)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The facets found, or null when the text names neither a subject nor an occasion.</summary>
    public static MemoryFacets? Extract(string summary, string? details, MemoryCategory category)
    {
        var text = $"{summary} {details}";
        var subject = SubjectPattern.Match(text);
        var occasion = MemoryEventContextClassifier.EventPattern.Match(text);
        if (!subject.Success && !occasion.Success) return null;
        return new MemoryFacets(
            subject.Success ? subject.Value.ToLowerInvariant() : null,
            occasion.Success ? occasion.Value.ToLowerInvariant() : null);
    }
}
