/*
 * Enumerates the k-element combinations of a list lazily: each element that can still start one is
 * prepended to every (k−1)-combination of the elements after it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    public static class MathUtil
    {
        /// <summary>
        /// The k-element combinations of src in list order: for k = 2, (0,1), (0,2), ..., (1,2), ...
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Combination<T>(List<T> src, int k)
        {
            if (k == 0)
            {
                yield return Enumerable.Empty<T>();
                yield break;
            }
            // i stops at Count − k so k − 1 elements remain after src[i]; with four elements and k
            // = 2, i runs 0..2, and k > Count yields nothing.
            for (int i = 0; i <= src.Count - k; i++)
            {
                foreach (var rest in Combination(src.GetRange(i + 1, src.Count - i - 1), k - 1))
                {
                    yield return rest.Prepend(src[i]);
                }
            }
        }
    }
}
