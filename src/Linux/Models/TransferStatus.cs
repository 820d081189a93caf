/*
 * Names the phases of a file transfer: idle, moving data either way, or ended.
 */
namespace TERMinator.Linux.Models;

public enum TransferStatus
{
    /// <summary>
    /// Idle is zero, so it is the default value.
    /// </summary>
    Idle,
    Receiving,
    Sending,
    Complete,
    Error,
    Cancelled
}
