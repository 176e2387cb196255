/*
 * The presentation state that NotchStateController reports with each transition. Resting comes
 * first, so it is the state of a new controller.
 */
namespace Meldevio.Models;

public enum NotchState
{
    Resting,
    Hovered,
    Expanding,
    Expanded,
    Collapsing,
    Locked,
    NotificationPeek,
    DragArmed,
    DragHover,
    DropAccepted,
    ShelfClearing,
    FullscreenHidden,
    Retracting,
    Hidden,
    RevealPending,
    Revealing,
}
