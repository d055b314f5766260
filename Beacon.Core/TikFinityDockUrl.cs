using System.Web;

namespace Beacon.Core;

/// <summary>Reads the OBS Dock URL TikFinity gives, e.g. https://tikfinity.zerody.one/widget/activity-feed?cid=1234567&amp;did=1.</summary>
public static class TikFinityDockUrl
{
    public const string DefaultEndpoint = "ws://localhost:21213/";

    public static TikFinitySourceValidation Parse(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return Invalid("Paste your TikFinity OBS Dock URL.");
        // The text is trimmed before parsing, so pasted leading or trailing whitespace is
        // accepted. Only absolute http and https addresses pass.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return Invalid("That isn't a web address. Copy the OBS Dock URL from TikFinity → Overlays → OBS Docks.");
        // ParseQueryString decodes percent-escapes. A key given twice comes back as its values
        // joined by commas, so "cid=1&cid=2" yields "1,2".
        var query = HttpUtility.ParseQueryString(uri.Query);
        var customerId = query["cid"]?.Trim();
        var dockId = query["did"]?.Trim();
        if (string.IsNullOrEmpty(customerId) || string.IsNullOrEmpty(dockId))
            return Invalid("That URL doesn't name a TikFinity account and dock (cid and did).");
        // For /widget/activity-feed the segments are "/", "widget/" and "activity-feed", which
        // gives "activity-feed". A bare host has only "/", which gives null.
        var widgetType = uri.Segments.Length > 1 ? uri.Segments[^1].Trim('/') : null;
        // Every other query key and the fragment are dropped, and cid and did are escaped again,
        // so the stored form never carries extra parameters.
        var sanitized = new UriBuilder(uri)
        {
            Query = $"cid={Uri.EscapeDataString(customerId)}&did={Uri.EscapeDataString(dockId)}",
            Fragment = string.Empty
        }.Uri;
        // The endpoint is always the default local address; nothing in the pasted URL changes it.
        return new TikFinitySourceValidation
        {
            IsValid = true,
            Message = "TikFinity dock recognised.",
            CustomerId = customerId,
            DockId = dockId,
            WidgetType = string.IsNullOrEmpty(widgetType) ? null : widgetType,
            SanitizedUri = sanitized,
            Endpoint = new Uri(DefaultEndpoint)
        };
    }

    /// <summary>The stored dock URL of a profile, or null when none is stored.</summary>
    public static string? Describe(TikFinityConnectionProfile? profile)
        => string.IsNullOrWhiteSpace(profile?.PersonalSourceUrl) ? null : profile.PersonalSourceUrl;

    /// <summary>
    /// This checks the stored ids rather than PersonalSourceUrl, which is left out of JSON and may
    /// be absent.
    /// </summary>
    public static bool IsConfigured(TikFinityConnectionProfile? profile)
        => profile is not null && !string.IsNullOrWhiteSpace(profile.SourceCustomerId) && !string.IsNullOrWhiteSpace(profile.DockId);

    private static TikFinitySourceValidation Invalid(string message) => new() { IsValid = false, Message = message };
}
