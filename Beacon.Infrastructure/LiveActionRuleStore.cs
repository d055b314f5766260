/*
 * Stores live-action rules as a single JSON setting in the repository, and runs a rule by posting
 * to a local HTTP DoAction endpoint. LoadAsync turns an empty, whitespace or unparsable setting
 * into an empty list. SaveAsync writes the whole list back under the same key, so each save
 * replaces all earlier rules.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed class LiveActionRuleStore(IBeaconRepository repository) : ILiveActionRuleStore
{
    private const string Key = "live-actions.rules.v1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Save and load share this
    /// instance, so both sides agree on property names.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<LiveActionRule>> LoadAsync(CancellationToken cancellationToken = default)
    {
        var value = await repository.GetSettingAsync(Key, cancellationToken);
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<LiveActionRule>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<LiveActionRule>>(value, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // A corrupt rule setting must never stop the app from starting; the user can re-save their rules.
            return Array.Empty<LiveActionRule>();
        }
    }

    public Task SaveAsync(IReadOnlyList<LiveActionRule> rules, CancellationToken cancellationToken = default)
    {
        return repository.SetSettingAsync(Key, JsonSerializer.Serialize(rules, JsonOptions), cancellationToken);
    }
}

public sealed class StreamerBotActionExecutor : ILiveActionExecutor
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    public StreamerBotActionExecutor(HttpClient? http = null, Uri? endpoint = null)
    {
        // The default client gives up after two seconds, which reaches the awaited post as an
        // exception instead of a hang.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        _endpoint = endpoint ?? new Uri("http://127.0.0.1:7474/DoAction");
        // The check runs after defaults are applied, so only a caller-supplied endpoint can fail
        // it. Any non-loopback host or non-http scheme throws.
        if (!_endpoint.IsLoopback || _endpoint.Scheme is not "http")
        {
            throw new ArgumentException("Streamer.bot endpoint must be local HTTP.", nameof(endpoint));
        }
    }

    public async Task ExecuteAsync(LiveActionRule rule, LiveActionEventContext context, CancellationToken cancellationToken = default)
    {
        var actionName = rule.ActionConfiguration?.StreamerBotActionName?.Trim();
        if (string.IsNullOrWhiteSpace(actionName))
        {
            throw new InvalidOperationException("Streamer.bot action name is required.");
        }

        // The viewer fields are added even when null, so the receiver always sees these five keys.
        var arguments = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["welritia.platform"] = context.Platform.ToString(),
            ["welritia.eventType"] = context.EventType.ToString(),
            ["welritia.viewer.id"] = context.ViewerId,
            ["welritia.viewer.username"] = context.ViewerUsername,
            ["welritia.viewer.displayName"] = context.ViewerDisplayName,
        };
        // Optional values are added only when present, so the receiver finds these keys absent
        // rather than null.
        if (context.CommentText is not null) arguments["welritia.comment.text"] = context.CommentText;
        if (context.GiftName is not null) arguments["welritia.gift.name"] = context.GiftName;
        if (context.GiftCount is not null) arguments["welritia.gift.count"] = context.GiftCount.Value;
        if (context.GiftDiamondCount is not null) arguments["welritia.gift.diamondCount"] = context.GiftDiamondCount.Value;

        using var response = await _http.PostAsJsonAsync(_endpoint, new { action = new { name = actionName }, args = arguments }, cancellationToken);
        // A non-success status throws, so callers see a rejected action as an exception.
        response.EnsureSuccessStatusCode();
    }
}
