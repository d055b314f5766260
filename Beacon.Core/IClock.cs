namespace Beacon.Core;

/// <summary>The current time, for rules that depend on it.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
