namespace Beacon.Core;

/// <summary>An AI text service the memory settings report on.</summary>
public interface ITextIntelligenceProvider
{
    bool IsConfigured { get; }
    string ConfigurationStatus { get; }
}
