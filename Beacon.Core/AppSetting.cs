/*
 * A stored text setting under a key, stamped with its creation time in UTC.
 */
namespace Beacon.Core;

public sealed class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
