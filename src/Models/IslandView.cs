/*
 * The pages of the island. The order matters: a transition slides by comparing two values, and
 * HubView parses its button tags into these names.
 */
namespace Meldevio.Models;

public enum IslandView
{
    Idle,
    Peek,
    Hub,
    Player,
    Lyrics,
    Focus,
    Water,
    Shelf,
}
