/*
 * Supplies observation suggestions and remembers recently used ones. GetSuggestions merges the six
 * built-in chip texts with the preferences' RecentObservations, skipping case-insensitive
 * duplicates, and can filter by a prefix. Remember moves a trimmed observation to the front of
 * that list, caps it at 20 and saves through the store if one is given.
 */
namespace MileTo;

/// <summary>Preset chip remembered across cubicación sessions for efficiency.</summary>
public sealed record ObservationChipPreset(string Label, string Icon, string Text, string Tooltip);

/// <summary>
/// Central efficiency helper for recurring cubicación observations.
/// Keeps catalog + user recent history in UserPreferences.
/// </summary>
public static class ObservationMemoryStore
{
    private static readonly List<ObservationChipPreset> DefaultChips =
    [
        new("Cía. Eléctrica", "⚡", "Por compañía eléctrica", "Justificación: Por compañía distribuidora (Enel/CGE/Chilquinta)"),
        new("Mandante", "🏢", "Suministrado por Mandante", "Justificación: Suministro o provisión por cliente/mandante"),
        new("Proforma", "📄", "Valor proforma", "Justificación: Costo estimado / valor proforma a regularizar"),
        new("No Aplica", "🚫", "No considerado en bases técnicas", "Justificación: Exclusión formal no solicitada en bases"),
        new("Opcional", "⏳", "Alternativa / Opcional", "Justificación: Partida cotizada como opción voluntaria"),
        new("Incluido", "🔗", "Se incluye en ítem", "Justificación: Costo absorbido en otra partida del presupuesto")
    ];

    public static IReadOnlyList<ObservationChipPreset> StandardChips => DefaultChips;

    public static IReadOnlyList<string> GetSuggestions(UserPreferences? prefs, string? prefix = null)
    {
        var merged = new List<string>();
        foreach (var chip in DefaultChips)
        {
            if (!merged.Contains(chip.Text, StringComparer.OrdinalIgnoreCase))
                merged.Add(chip.Text);
        }

        if (prefs?.RecentObservations is { } recent)
        {
            foreach (var line in recent)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (!merged.Contains(line, StringComparer.OrdinalIgnoreCase))
                    merged.Add(line.Trim());
            }
        }

        // With no prefix, the whole merged list is returned: built-in texts first, then recents in
        // stored order.
        if (string.IsNullOrWhiteSpace(prefix))
            return merged;

        var p = prefix.Trim();
        // Keeps entries that contain the prefix anywhere, then puts those that start with it
        // first. The sort is stable, so each group keeps its merge order. For example, "por"
        // returns "Por compañía eléctrica" before "Suministrado por Mandante".
        return merged.Where(s => s.Contains(p, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static void Remember(UserPreferences? prefs, string? observation, IUserPreferencesStore? store = null)
    {
        if (prefs == null || string.IsNullOrWhiteSpace(observation)) return;
        var clean = observation.Trim();
        // Very short entries such as "ok" are not remembered.
        if (clean.Length < 3) return;
        prefs.RecentObservations ??= new List<string>();
        // Removing every case-insensitive match before inserting at index 0 moves a repeated
        // observation to the top instead of duplicating it.
        prefs.RecentObservations.RemoveAll(s => string.Equals(s, clean, StringComparison.OrdinalIgnoreCase));
        prefs.RecentObservations.Insert(0, clean);
        // With 21 entries after insertion, the oldest one, at index 20, is dropped.
        if (prefs.RecentObservations.Count > 20)
            prefs.RecentObservations = prefs.RecentObservations.Take(20).ToList();
        // Without a store, the change stays in memory only.
        store?.Save(prefs);
    }
}
