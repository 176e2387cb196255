/*
 * What a short pop-up shows; None blanks it.
 */
namespace Meldevio.Models;

public enum PeekKind
{
    None,
    Volume,
    Power,
    Media,
}
