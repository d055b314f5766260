namespace Beacon.Core;

/// <summary>Two people linked into the target; MovedRows counts the rows moved from the source.</summary>
public sealed record LinkPeopleResult(Guid TargetPersonId, int MovedRows)
{
    public bool IsSuccess => true;
}

/// <summary>One account split off into its own person; the source is retired when it had no account left.</summary>
public sealed record UnlinkIdentityResult(Platform Platform, Guid NewPersonId, Guid SourcePersonId, bool SourceRetired)
{
    public bool IsSuccess => true;
}
