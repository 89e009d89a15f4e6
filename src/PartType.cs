/*
 * Five part kinds with default values from Melody at 0 to NoScale at 4.
 */
namespace Solrivik;

public enum PartType
{
    Melody,
    Root,
    Chord,
    Chorus,
    NoScale
}
