namespace Beacon.App;

/// <summary>Selectable community entry.</summary>
/// <param name="Id">Server-assigned id.</param>
/// <param name="Name">Label.</param>
public sealed record SyncCommunityChoice(Guid Id, string Name)
{
    /// <inheritdoc />
    public override string ToString() => Name;
}
