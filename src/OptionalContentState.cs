namespace EvnoRex;

internal enum OptionalContentState
{
    /// <summary>
    /// Listed first, so default(OptionalContentState) is Unknown.
    /// </summary>
    Unknown,
    Original,
    Installed,
    Partial
}
