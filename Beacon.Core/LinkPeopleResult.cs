namespace Beacon.Core;

/// <summary>What linking two people came to; only Linked changes anything.</summary>
public enum LinkPeopleOutcome
{
    Linked,
    SamePerson,
    /// <summary>The person to keep is no longer on file.</summary>
    UnknownPrimary,
    /// <summary>The person to fold in is no longer on file.</summary>
    UnknownDuplicate,
    /// <summary>The two people belong to different communities.</summary>
    CreatorMismatch,
    /// <summary>Both people hold the same platform account.</summary>
    IdentityConflict
}

/// <summary>Two people linked into the target; MovedRows counts the rows moved from the source.</summary>
public sealed record LinkPeopleResult(Guid TargetPersonId, int MovedRows, LinkPeopleOutcome Outcome = LinkPeopleOutcome.Linked)
{
    public bool IsSuccess => Outcome == LinkPeopleOutcome.Linked;
}

/// <summary>One account split off into its own person; the source is retired when it had no account left. Message says why nothing changed.</summary>
public sealed record UnlinkIdentityResult(Platform Platform, Guid NewPersonId, Guid SourcePersonId, bool SourceRetired, string? Message = null)
{
    public bool IsSuccess => Message is null;

    public static UnlinkIdentityResult Failed(string message) => new(Platform.Unknown, Guid.Empty, Guid.Empty, false, message);
}
