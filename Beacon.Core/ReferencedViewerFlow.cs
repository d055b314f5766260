namespace Beacon.Core;

/// <summary>Another viewer a chat message speaks of, and what the creator remembers about them.</summary>
public sealed record ReferencedViewerFocus(ViewerProfile? Viewer, HudDockRecall? Recall)
{
    public static ReferencedViewerFocus None { get; } = new(null, null);
}

public static class ReferencedViewerFlow
{
    /// <summary>
    /// The viewer the message names, other than its sender: an @username first, then a nickname
    /// or display name of three or more letters as a whole word. None when no one is named.
    /// </summary>
    public static ReferencedViewerFocus Resolve(ChatEvent chatEvent, ViewerProfile sender, IReadOnlyList<ViewerProfile> viewers, IMemoryRecallService recall)
    {
        var message = chatEvent.Message;
        if (string.IsNullOrWhiteSpace(message)) return ReferencedViewerFocus.None;
        var others = viewers.Where(x => x.Id != sender.Id).ToList();
        var named = others.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Username) && Names(message, "@" + x.Username.TrimStart('@')))
            ?? others.FirstOrDefault(x => new[] { x.Nickname, x.DisplayName }.Any(name => name?.Trim().Length >= 3 && Names(message, name.Trim())));
        return named is null ? ReferencedViewerFocus.None
            : new ReferencedViewerFocus(named, recall.Recall(named, message, chatEvent.OccurredAt));
    }

    private static bool Names(string message, string name)
    {
        for (var at = message.IndexOf(name, StringComparison.OrdinalIgnoreCase); at >= 0; at = message.IndexOf(name, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + name.Length;
            if ((at == 0 || !char.IsLetterOrDigit(message[at - 1])) && (end == message.Length || !char.IsLetterOrDigit(message[end]) && message[end] != '_'))
                return true;
        }
        return false;
    }
}
