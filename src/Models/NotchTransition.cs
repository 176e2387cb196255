/*
 * One requested change of the island: the controller's version number, the page and the state.
 */
namespace Meldevio.Models;

public readonly record struct NotchTransition(int Version, IslandView View, NotchState State);
