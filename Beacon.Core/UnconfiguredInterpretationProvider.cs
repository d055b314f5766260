// The outside AI service that would read harder memory suggestions a second time is not rebuilt in
// this build. This plain provider stands in its place and always reports itself not configured, so
// WelriTia reads memories with its own local rules; nothing here calls a remote service.
namespace Beacon.Core;

public sealed class UnconfiguredInterpretationProvider : IMemoryInterpretationProvider
{
    public bool IsConfigured => false;

    public Task<MemoryInterpretation> InterpretAsync(MemoryInterpretationRequest request, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("AI not configured; local rules are active.");
}
