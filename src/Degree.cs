/*
 * Maps a key to its major-scale degree after transposing to C, returning -1 for keys outside the
 * scale.
 */
using System;
using static Solrivik.Pitch;

namespace Solrivik;

public class Degree
{
    public static int GetValue(int key, int transposeToC)
    {
        // The shifted key is reduced to 0 to 11; any other result throws.
        switch (ToRelativeKey(ToKeyInOctave4(key + transposeToC)))
        {
            case 0: return 1;
            case 1: return -1;
            case 2: return 2;
            case 3: return -1;
            case 4: return 3;
            case 5: return 4;
            case 6: return -1;
            case 7: return 5;
            case 8: return -1;
            case 9: return 6;
            case 10: return -1;
            case 11: return 7;
            default: throw new InvalidOperationException();
        }
    }
}
