/*
 * Where UpdateService stands: Idle before the first check, then checking, the check's outcome,
 * and the download steps up to a verified installer.
 */
namespace Meldevio.Services;

public enum UpdateStatus
{
    Idle,
    Checking,
    Available,
    UpToDate,
    Downloading,
    Verifying,
    Ready,
    Error,
}
