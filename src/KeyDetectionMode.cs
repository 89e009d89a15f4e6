/*
 * Key detection choices: Auto, a generic Major or Minor, or one of twelve fixed major keys and
 * twelve fixed minor keys.
 */
namespace Solrivik
{
    public enum KeyDetectionMode
    {
        Auto,
        Major,
        Minor,
        CMajor,
        DFlatMajor,
        DMajor,
        EFlatMajor,
        EMajor,
        FMajor,
        FSharpMajor,
        GMajor,
        AFlatMajor,
        AMajor,
        BFlatMajor,
        BMajor,
        AMinor,
        BFlatMinor,
        BMinor,
        CMinor,
        CSharpMinor,
        DMinor,
        DSharpMinor,
        EMinor,
        FMinor,
        FSharpMinor,
        GMinor,
        GSharpMinor
    }
}
