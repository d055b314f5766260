namespace Beacon.Core;

/// <summary>Checks that TikFinity answers on its local Event API.</summary>
public interface ITikFinityConnectionProbe
{
    Task<TikFinityProbeResult> TestAsync(Uri endpoint, CancellationToken cancellationToken = default);
}

public sealed record TikFinityProbeResult(bool Success, string Status, string Message);

public interface ITikFinitySourceValidator
{
    TikFinitySourceValidation Validate(string url);
}

/// <summary>What a pasted TikFinity dock or activity-feed URL names.</summary>
public sealed class TikFinitySourceValidation
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? CustomerId { get; init; }
    public string? DockId { get; init; }
    public string? WidgetType { get; init; }
    /// <summary>The URL with only cid and did kept.</summary>
    public Uri? SanitizedUri { get; init; }
    /// <summary>The local Event API the events come from.</summary>
    public Uri? Endpoint { get; init; }
}

public interface ITikFinityEndpointValidator
{
    TikFinityEndpointValidation Validate(string endpoint, bool advancedMode);
}

public sealed record TikFinityEndpointValidation(bool IsValid, string Message, Uri? Endpoint = null);

public enum TikFinityProfileSwitchResult
{
    Switched,
    Cancelled,
    Failed
}

/// <summary>Makes another TikFinity profile active, asking first when a session is live.</summary>
public interface ITikFinityProfileSwitcher
{
    Task<TikFinityProfileSwitchResult> SwitchAsync(
        Guid creatorId,
        Guid profileId,
        bool activeSession,
        Func<Task<bool>> confirm,
        CancellationToken cancellationToken = default);
}
