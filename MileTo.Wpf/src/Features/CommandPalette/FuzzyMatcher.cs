/*
 * Ranks how well a query matches an item's text, returning 0 for no match and higher numbers for
 * better ones. Score tries match kinds in a fixed order and returns at the first that succeeds;
 * failing all of them, it scores the secondary text and halves the result.
 */
using System;

namespace MileTo.Wpf.Features.CommandPalette;

public static class FuzzyMatcher
{
    public static int Score(string target, string query, string? secondary = null)
    {
        // A blank query scores 100 for any item, even one with blank text.
        if (string.IsNullOrWhiteSpace(query)) return 100;
        if (string.IsNullOrWhiteSpace(target))
        {
            // Fallback to secondary if target is empty
            if (!string.IsNullOrWhiteSpace(secondary)) return Score(secondary!, query) / 2;
            return 0;
        }

        target = target.Trim();
        query = query.Trim();

        // 1. Exact match
        if (string.Equals(target, query, StringComparison.OrdinalIgnoreCase)) return 1000;

        // 2. StartsWith match
        if (target.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            // Closer lengths score higher: query "op" on "Open file" gives 800 + 200/9 = 822.
            return 800 + Math.Min(100, (query.Length * 100) / Math.Max(1, target.Length));
        }

        // 3. Contains match (substring)
        var index = target.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            // Boost if it follows a word boundary (whitespace, period, etc.)
            var isWordBoundary = index == 0 || char.IsWhiteSpace(target[index - 1]) || target[index - 1] == '-' || target[index - 1] == '.';
            return (isWordBoundary ? 650 : 500) + Math.Min(100, (query.Length * 100) / Math.Max(1, target.Length));
        }

        // 4. Multi-word match (all query words exist somewhere in target)
        var queryWords = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (queryWords.Length > 1)
        {
            bool allWordsFound = true;
            foreach (var word in queryWords)
            {
                if (!target.Contains(word, StringComparison.OrdinalIgnoreCase))
                {
                    // Each word may be found in either text, so words can be split between the
                    // target and the secondary.
                    if (secondary == null || !secondary.Contains(word, StringComparison.OrdinalIgnoreCase))
                    {
                        allWordsFound = false;
                        break;
                    }
                }
            }
            if (allWordsFound)
            {
                // Two words give 510; four or more reach the 550 cap.
                return 450 + Math.Min(100, queryWords.Length * 30);
            }
        }

        // 5. Fuzzy subsequence matching
        var subsequenceScore = CalculateSubsequenceScore(target, query);
        if (subsequenceScore > 0) return subsequenceScore;

        // 6. Secondary fuzzy search fallback
        if (!string.IsNullOrWhiteSpace(secondary))
        {
            // The recursive call passes no secondary, so the fallback goes only one level deep.
            var secondaryScore = Score(secondary, query);
            if (secondaryScore > 0) return secondaryScore / 2;
        }

        return 0;
    }

    private static int CalculateSubsequenceScore(string target, string query)
    {
        var targetU = target.ToUpperInvariant();
        var queryU = query.ToUpperInvariant();

        int queryIndex = 0;
        int targetIndex = 0;
        int consecutiveMatches = 0;
        int score = 150;

        while (targetIndex < targetU.Length && queryIndex < queryU.Length)
        {
            if (targetU[targetIndex] == queryU[queryIndex])
            {
                queryIndex++;
                consecutiveMatches++;
                // Runs earn more: "OF" in "OPEN FILE" matches at 0 and 5, each run starting over,
                // for 150 + 15 + 15 = 180, while "OP" scores 150 + 15 + 20 = 185.
                score += 10 + (consecutiveMatches * 5);
            }
            else
            {
                consecutiveMatches = 0;
            }
            targetIndex++;
        }

        // Matching is greedy, taking each query letter at its earliest place after the last one.
        if (queryIndex != queryU.Length) return 0; // Did not consume entire query

        return score;
    }
}
