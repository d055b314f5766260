/*
 * Selects which platforms a sync covers: TikTok, Twitch, or both.
 */
namespace Beacon.Infrastructure;
/// <summary>
/// Explicit numbers keep each member's value fixed if members are reordered.
/// </summary>
public enum SyncPlatformScope { TikTok = 0, Twitch = 1, Both = 2 }
