namespace Beacon.Core;

/// <summary>Turns text into a sentence embedding when a local model is present.</summary>
public interface ISemanticEncoder
{
    bool IsAvailable { get; }
    float[]? Encode(string text);
}
