using System.Threading.Tasks;

namespace Beacon.App;

/// <summary>
/// Reloads microphone-dependent runtime features.
/// </summary>
public interface IMicrophoneFeatureRuntime
{
    /// <summary>
    /// Call after microphone settings change so dependent features pick them up.
    /// </summary>
    Task ReloadAsync();
}
