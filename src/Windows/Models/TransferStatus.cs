namespace TERMinator.Windows.Models;

/// <summary>Transfer direction/state shown in the Files panel.</summary>
public enum TransferStatus
{
    /// <summary>
    /// Idle means no transfer is under way.
    /// </summary>
    Idle,
    Receiving,
    Sending,
    Complete,
    Error,
    Cancelled,
}
