/*
 * The two phases that the focus timer alternates between.
 */
namespace Meldevio.Services;

public enum PomodoroPhase
{
    Focus,
    Break,
}
