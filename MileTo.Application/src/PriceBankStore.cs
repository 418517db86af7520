using System.Collections.Generic;
using MileTo;

/// <summary>
/// Abstracción del banco de precios global.
/// </summary>
namespace MileTo;

/// <summary>
/// Entries are keyed by codigo, so Upsert with an existing code replaces that entry rather than
/// adding a second one.
/// </summary>
public interface IPriceBankRepository
{
    IReadOnlyList<PriceBankEntry> GetAll();
    /// <summary>
    /// Looks up a single entry by its code.
    /// </summary>
    PriceBankEntry GetByCodigo(string codigo);
    IReadOnlyList<PriceBankEntry> Search(string text);

    /// <summary>
    /// Inserta o reemplaza una entrada del banco.
    /// </summary>
    void Upsert(PriceBankEntry entry);
    /// <summary>
    /// Returns whether an entry with that code existed and was removed.
    /// </summary>
    bool Delete(string codigo);
    /// <summary>
    /// Returns how many entries were removed, which is 0 on an empty bank.
    /// </summary>
    int DeleteAll();
    /// <summary>
    /// Returns the number of entries written in the batch.
    /// </summary>
    int UpsertMany(IEnumerable<PriceBankEntry> entries);
    int Count();

    /// <summary>
    /// Siembra el banco con las entradas dadas solo si está vacío. Devuelve
    /// cuántas entradas nuevas se insertaron (0 si ya había datos).
    /// </summary>
    int SeedIfEmpty(IEnumerable<PriceBankEntry> entries);
}

/// <summary>
/// Compatibilidad histórica para código/tests anteriores. La abstracción
/// canónica vigente es <see cref="IPriceBankRepository"/>.
/// </summary>
public interface IPriceBankStore
{
    /// <summary>
    /// Has the same members as IPriceBankRepository, so changes to one usually need the same change
    /// in the other.
    /// </summary>
    IReadOnlyList<PriceBankEntry> GetAll();
    PriceBankEntry GetByCodigo(string codigo);
    IReadOnlyList<PriceBankEntry> Search(string text);
    void Upsert(PriceBankEntry entry);
    bool Delete(string codigo);
    int DeleteAll();
    int UpsertMany(IEnumerable<PriceBankEntry> entries);
    int Count();
    int SeedIfEmpty(IEnumerable<PriceBankEntry> entries);
}
