namespace Beacon.Core;

/// <summary>How memory suggestions are approved.</summary>
public enum MemoryApprovalMode
{
    Standard
}
