namespace Solrivik;

/// <summary>
/// Two source kinds with default values, Wave at 0 and Midi at 1.
/// </summary>
public enum SourceMode
{
    Wave,
    Midi
}
