/*
 * Finds where a jump along sector columns lands. Inside a filled run it goes to the run's far end,
 * and otherwise it goes to the next filled column. The result is clamped to 0..max-1.
 */
namespace MileTo;

public static class CubicacionSectorNavigation
{
    public static bool HasContent(string[]? expressions, int index) =>
        expressions is not null && index >= 0 && index < expressions.Length
        && !string.IsNullOrWhiteSpace(expressions[index]);

    public static int FindDataEdge(string[]? expressions, int current, int direction, int max)
    {
        int next = current + direction;
        if (next < 0)
            return 0;
        if (next >= max)
            return max - 1;

        // Example: columns 2–4 filled, current 2, direction 1 gives 4.
        if (HasContent(expressions, current) && HasContent(expressions, next))
        {
            int index = next;
            while (index + direction >= 0 && index + direction < max && HasContent(expressions, index + direction))
                index += direction;
            return index;
        }

        // Example: max 6, current 0, columns 1–5 empty: target walks to 6 and is clamped to 5.
        int target = next;
        while (target >= 0 && target < max && !HasContent(expressions, target))
            target += direction;

        if (target < 0)
            return 0;
        return target >= max ? max - 1 : target;
    }
}
