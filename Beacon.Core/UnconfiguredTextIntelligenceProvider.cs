// The outside AI text service is not rebuilt in this build. This plain provider stands in its
// place and always reports itself not configured, so WelriTia keeps to its local rules.
namespace Beacon.Core;

public sealed class UnconfiguredTextIntelligenceProvider : ITextIntelligenceProvider
{
    public bool IsConfigured => false;
    public string ConfigurationStatus => "AI not configured; local rules are active.";
}
