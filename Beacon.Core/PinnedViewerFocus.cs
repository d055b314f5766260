namespace Beacon.Core;

/// <summary>The viewer the creator pinned in the Live Room's focus panel; while pinned, new events do not move the focus.</summary>
public sealed class PinnedViewerFocus
{
    public Guid? PinnedViewerId { get; private set; }
    public bool IsPinned => PinnedViewerId is not null;
    public void Pin(Guid viewerId) => PinnedViewerId = viewerId;
    public void Unpin() => PinnedViewerId = null;
}
