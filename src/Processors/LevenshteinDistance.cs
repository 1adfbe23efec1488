/*
 * Computes the edit distance between two strings, ignoring case, by filling the full (n+1) by
 * (m+1) table of insert, delete and substitute costs; null counts as an empty string.
 */
namespace Braritro.Shared.Processors;

public static class LevenshteinDistance
{
    /// <summary>
    /// Считаем дистанцию между двумя строками, алгоритм Левенштейна.
    /// </summary>
    public static int Calculate(string source1, string source2)
    {
        if (source1 == null)
            source1 = "";
        if (source2 == null)
            source2 = "";
        source1 = source1.ToLowerInvariant();
        source2 = source2.ToLowerInvariant();

        int n = source1.Length;
        int m = source2.Length;
        int[,] D = new int[n + 1, m + 1];

        // An empty side costs one edit per character of the other, so "abc" against null gives 3.
        if (n == 0) return m;
        if (m == 0) return n;

        int i = 0;
        while (i <= n)
            D[i, 0] = i++;

        int j = 0;
        while (j <= m)
            D[0, j] = j++;

        for (i = 1; i <= n; i++)
        {
            for (j = 1; j <= m; j++)
            {
                int cost = (source2[j - 1] == source1[i - 1]) ? 0 : 1;

                // Each cell takes the cheapest of deleting, inserting or substituting; "kitten"
                // against "Sitting" ends at 3.
                D[i, j] = Math.Min(
                    Math.Min(D[i - 1, j] + 1, D[i, j - 1] + 1),
                    D[i - 1, j - 1] + cost);
            }
        }

        return D[n, m];
    }
}
