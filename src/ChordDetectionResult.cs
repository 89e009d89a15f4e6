/*
 * Holds one detection's output: chord and base names, inversion, function and per-note contents.
 */
using SkiaSharp;

using System.Collections.Generic;
namespace Solrivik;

public class ChordDetectionResult{
    public string Name;
    public string DenominatorName;
    public int InversionNth;
    public string BaseName;
    public ChordFunction Function;
    public List<ChordContent> Contents=new List<ChordContent>();
}
