/*
 * One switch and one speed for every animation. Enabled is off when the user asked for reduced
 * motion or Windows turned client-area animation off. Durations are divided by Speed, so 2 halves
 * them. Changed is raised when Enabled or Speed differs from what was last announced; MainWindow
 * writes both properties on every settings change and on the system switch.
 */
using System.Windows;

namespace Meldevio.Infrastructure;

public static class MotionPolicy
{
    private static bool _reduced;
    private static double _speed = 1;
    private static bool _announcedEnabled = true;
    private static double _announcedSpeed = 1;

    public static event Action? Changed;

    public static bool ReducedMotion
    {
        set { _reduced = value; Announce(); }
    }

    /// <summary>
    /// A zero or negative speed counts as 1.
    /// </summary>
    public static double Speed
    {
        get => _speed;
        set { _speed = value > 0 ? value : 1; Announce(); }
    }

    public static bool Enabled => !_reduced && SystemParameters.ClientAreaAnimation;

    public static TimeSpan Duration(double ms) => TimeSpan.FromMilliseconds(ms / _speed);

    private static void Announce()
    {
        var enabled = Enabled;
        if (enabled == _announcedEnabled && _speed == _announcedSpeed) return;
        _announcedEnabled = enabled;
        _announcedSpeed = _speed;
        Changed?.Invoke();
    }
}
