using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>How much care a memory's wording needs before it is saved, recalled or shown live.</summary>
public enum SensitivityLevel
{
    None,
    /// <summary>Private context (health, where someone lives, how to reach them): edit before saving.</summary>
    NeedsReview,
    /// <summary>Secrets and numbers that must never be kept as they were said.</summary>
    High
}

/// <summary>WelriTia's privacy rules for memory wording (the terms the People page warns about), applied on this PC without AI.</summary>
public static class MemoryPrivacyClassifier
{
    private static readonly Regex High = new(
        @"\b(password|ssn|social security|credit card)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex NeedsReview = new(
        @"\b(diagnosed|street address|phone number|email address)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static SensitivityLevel Classify(string? text) =>
        string.IsNullOrWhiteSpace(text) ? SensitivityLevel.None
        : High.IsMatch(text) ? SensitivityLevel.High
        : NeedsReview.IsMatch(text) ? SensitivityLevel.NeedsReview
        : SensitivityLevel.None;
}
