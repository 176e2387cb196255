/*
 * Names the executable that a restart or an installer hand-over starts again.
 */
namespace Meldevio.Infrastructure;

public static class LaunchTarget
{
    /// <summary>
    /// Null when the runtime cannot tell the path of the running executable.
    /// </summary>
    public static string? Executable => Environment.ProcessPath;
}
