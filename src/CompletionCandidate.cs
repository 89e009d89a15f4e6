/*
 * One suggestion: a suffix, the keys without the center note, and the center key.
 */
using System.Collections.Generic;

namespace Solrivik;

public class CompletionCandidate
{
    public string Name;
    public List<int> Keys;
    public int CenterKey;
}
