/*
 * Stores each project data domain of the current project as its own domain file. Every load and
 * save runs inside ProjectDataStore.WithCurrentProjectLock. A load reads the domain's bytes,
 * deserializes them through the source-generated ProjectFileData context and returns the one
 * property that its save fills. A save wraps its argument in a fresh ProjectFileData with only
 * that property set and passes it to WriteCurrentDomain with a status message. The selected-system
 * artifact domain differs: it holds one optional row, run through NormalizeArtefactoRow on both
 * read and write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileTo;

// AOT-safe context for ProjectFileData
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(ProjectFileData))]
public sealed partial class ProjectFileDataJsonContext : JsonSerializerContext { }

/// <summary>
/// Uses source-gen JsonSerializerContext instead of reflection-based Serialize/Deserialize.
/// </summary>
public static partial class DataStore
{
    /// <summary>
    /// Reads the APU domain of the current project and never returns null: a missing domain file or
    /// a null payload both come back as a new empty list.
    /// </summary>
    public static List<ApuRow> LoadApus()
    {
        // The read and the deserialize run inside the project lock, and the lambda's result is
        // passed back out through the lock helper.
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            // found is false when the domain has no stored data, and bytes are only used after
            // that check.
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.Apus, out var found);
            if (!found) return [];
            // Deserializes into the full ProjectFileData shape, but SaveApus only ever fills Apus,
            // so this method reads no other property.
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            // A null document and a document whose Apus is null both fall back to an empty list.
            return data?.Apus ?? [];
        });
    }

    /// <summary>
    /// apus must be non-null, because its Count is read to build the status detail.
    /// </summary>
    public static void SaveApus(List<ApuRow> apus)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            // The document passed to WriteCurrentDomain carries only Apus. For example, saving 3
            // rows gives the detail "3 registros en", then the Apus domain name, then ".dat".
            // Saving an empty list still writes a document, and loading it back yields an empty
            // list, the same as a missing file.
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.Apus,
                new ProjectFileData { Apus = apus },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "APUs guardados",
                    StatusDetail = $"{apus.Count} registros en {DataStoreDomains.Apus}.dat",
                });
        });
    }

    /// <summary>
    /// Same read path as LoadApus, keyed on the Artefactos domain and returning the
    /// ArtefactosCatalogo property.
    /// </summary>
    public static List<ArtefactoCatalogoItem> LoadArtefactosCatalogo()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.Artefactos, out var found);
            if (!found) return [];
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ArtefactosCatalogo ?? [];
        });
    }

    /// <summary>
    /// Writes a document holding only ArtefactosCatalogo; artefactos must be non-null for the Count
    /// in the detail.
    /// </summary>
    public static void SaveArtefactosCatalogo(List<ArtefactoCatalogoItem> artefactos)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.Artefactos,
                new ProjectFileData { ArtefactosCatalogo = artefactos },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Artefactos guardados",
                    StatusDetail = $"{artefactos.Count} registros en {DataStoreDomains.Artefactos}.dat",
                });
        });
    }

    /// <summary>
    /// Budget versions have their own domain key; new() is the same empty-list fallback that the
    /// methods above write as [].
    /// </summary>
    public static List<BudgetVersionRow> LoadBudgetVersions()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.BudgetVersions, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.BudgetVersions ?? new();
        });
    }

    /// <summary>
    /// Only BudgetVersions is set in the written document, and the detail counts the rows that were
    /// passed in.
    /// </summary>
    public static void SaveBudgetVersions(List<BudgetVersionRow> versions)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.BudgetVersions,
                new ProjectFileData { BudgetVersions = versions },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Versiones de presupuesto guardadas",
                    StatusDetail = $"{versions.Count} registros en {DataStoreDomains.BudgetVersions}.dat",
                });
        });
    }

    /// <summary>
    /// Loads change-order headers only; their lines and history rows are read from separate domains
    /// by the methods below.
    /// </summary>
    public static List<ChangeOrderRow> LoadChangeOrders()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ChangeOrders, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ChangeOrders ?? new();
        });
    }

    /// <summary>
    /// Writes the headers to the ChangeOrders domain only. Lines and histories must be saved
    /// through their own methods, which use different domain keys.
    /// </summary>
    public static void SaveChangeOrders(List<ChangeOrderRow> changeOrders)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ChangeOrders,
                new ProjectFileData { ChangeOrders = changeOrders },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Órdenes de cambio guardadas",
                    StatusDetail = $"{changeOrders.Count} registros en {DataStoreDomains.ChangeOrders}.dat",
                });
        });
    }

    /// <summary>
    /// Change-order lines come from the ChangeOrderLines domain, so they load independently of the
    /// headers.
    /// </summary>
    public static List<ChangeOrderLineRow> LoadChangeOrderLines()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ChangeOrderLines, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ChangeOrderLines ?? new();
        });
    }

    /// <summary>
    /// Saving lines leaves the header domain untouched, because only ChangeOrderLines is set and
    /// its own domain key is used.
    /// </summary>
    public static void SaveChangeOrderLines(List<ChangeOrderLineRow> lines)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ChangeOrderLines,
                new ProjectFileData { ChangeOrderLines = lines },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Líneas de ECO guardadas",
                    StatusDetail = $"{lines.Count} registros en {DataStoreDomains.ChangeOrderLines}.dat",
                });
        });
    }

    /// <summary>
    /// Budget status history has its own domain; as with the other list loaders, a missing domain
    /// file yields an empty list.
    /// </summary>
    public static List<BudgetStatusHistoryRow> LoadBudgetStatusHistories()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.BudgetStatusHistories, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.BudgetStatusHistories ?? new();
        });
    }

    /// <summary>
    /// The detail reports how many history rows were written to the BudgetStatusHistories domain.
    /// </summary>
    public static void SaveBudgetStatusHistories(List<BudgetStatusHistoryRow> histories)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.BudgetStatusHistories,
                new ProjectFileData { BudgetStatusHistories = histories },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Histórico de estados guardado",
                    StatusDetail = $"{histories.Count} registros en {DataStoreDomains.BudgetStatusHistories}.dat",
                });
        });
    }

    /// <summary>
    /// Reads change-order history from its own domain, separate from both the headers and the
    /// lines.
    /// </summary>
    public static List<ChangeOrderHistoryRow> LoadChangeOrderHistories()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ChangeOrderHistories, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ChangeOrderHistories ?? new();
        });
    }

    /// <summary>
    /// Writes only ChangeOrderHistories; a null list fails when Count is read for the detail.
    /// </summary>
    public static void SaveChangeOrderHistories(List<ChangeOrderHistoryRow> histories)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ChangeOrderHistories,
                new ProjectFileData { ChangeOrderHistories = histories },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Histórico de ECO guardado",
                    StatusDetail = $"{histories.Count} registros en {DataStoreDomains.ChangeOrderHistories}.dat",
                });
        });
    }

    /// <summary>3FN — una fila por artefacto en el sistema seleccionado (hija de <see cref="SystemRow"/> vía sistema).</summary>
    public static ArtefactoSCRow? LoadArtefactoEnSistemaSeleccionado()
    {
        // Unlike the list loaders, a missing domain file returns null here, and a stored row is
        // passed through NormalizeArtefactoRow before it is returned.
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ArtefactosSC, out var found);
            if (!found) return null;
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return NormalizeArtefactoRow(data?.ArtefactoEnSistemaSeleccionado);
        });
    }

    /// <summary>
    /// Tells apart three cases: null when the domain file is missing, a one-element list when a row
    /// remains after normalization, and an empty list when the file exists but holds no row.
    /// </summary>
    public static List<ArtefactoSCRow>? TryLoadArtefactoEnSistemaSeleccionadoDomainFile()
    {
        // The explicit type argument is needed because the lambda returns only null and collection
        // expressions, and neither has a natural type to infer from.
        return ProjectDataStore.WithCurrentProjectLock<List<ArtefactoSCRow>?>(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ArtefactosSC, out var found);
            if (!found) return null;
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            var row = NormalizeArtefactoRow(data?.ArtefactoEnSistemaSeleccionado);
            // For example, a stored row gives [row], while a stored null, or a row that normalizes
            // to null, gives [].
            return row != null ? [row] : [];
        });
    }

    /// <summary>Legado. Preferir <see cref="SaveArtefactoEnSistemaSeleccionado"/> para nuevo código.</summary>
    public static void SaveArtefactosEnSistemaSeleccionado(List<ArtefactoSCRow> allRows)
    {
        // An empty list clears the selection by saving null; it does not skip the write.
        if (allRows.Count == 0)
        {
            SaveArtefactoEnSistemaSeleccionado(null);
            return;
        }

        // This check runs before any lock or write, so a list of two or more rows throws
        // InvalidOperationException and leaves the stored row unchanged.
        if (allRows.Count > 1)
            throw new InvalidOperationException(
                "SaveArtefactosEnSistemaSeleccionado espera a lo sumo una fila (sistema = padre SistemaFila).");

        // Exactly one row remains here, and the one-row save handles it.
        SaveArtefactoEnSistemaSeleccionado(allRows[0]);
    }

    /// <summary>Post-libro persiste un documento único bajo columna legacy, idempotentemente.</summary>
    public static void SaveArtefactoEnSistemaSeleccionado(ArtefactoSCRow? artefacto)
    {
        // A null argument still writes a document with no row, so
        // TryLoadArtefactoEnSistemaSeleccionadoDomainFile then returns an empty list, not null.
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ArtefactosSC,
                new ProjectFileData { ArtefactoEnSistemaSeleccionado = NormalizeArtefactoRow(artefacto) },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Artefacto en sistema guardado",
                    StatusDetail = artefacto is null
                        ? $"Sin fila seleccionada en {DataStoreDomains.ArtefactosSC}.dat"
                        : $"1 registro en {DataStoreDomains.ArtefactosSC}.dat",
                });
        });
    }

    // ── Electrical Data ─────────────────────────────────────

    public static List<ConjuntoElectricoRow> LoadConjuntosElectrico()
    {
        // Electrical sets load from the ConjuntosElectricos domain, and the result is read from
        // the ConjuntosElectrico property.
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ConjuntosElectricos, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ConjuntosElectrico ?? new();
        });
    }

    /// <summary>
    /// Writes a document holding only ConjuntosElectrico; the detail counts the rows passed in.
    /// </summary>
    public static void SaveConjuntosElectrico(List<ConjuntoElectricoRow> conjuntos)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ConjuntosElectricos,
                new ProjectFileData { ConjuntosElectrico = conjuntos },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Conjuntos eléctricos guardados",
                    StatusDetail = $"{conjuntos.Count} registros en {DataStoreDomains.ConjuntosElectricos}.dat",
                });
        });
    }

    /// <summary>
    /// Circuits load from the CircuitosSC domain, independently of the electrical sets they
    /// reference by ConjuntoElectricoId.
    /// </summary>
    public static List<CircuitoSCRow> LoadCircuitosSC()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.CircuitosSC, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.CircuitosSC ?? new();
        });
    }

    /// <summary>
    /// Only CircuitosSC is written; the stored sets are not checked against the circuits.
    /// </summary>
    public static void SaveCircuitosSC(List<CircuitoSCRow> circuitos)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.CircuitosSC,
                new ProjectFileData { CircuitosSC = circuitos },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Circuitos guardados",
                    StatusDetail = $"{circuitos.Count} registros en {DataStoreDomains.CircuitosSC}.dat",
                });
        });
    }

    /// <summary>
    /// Floor runs per circuit load from their own domain and come back as an empty list when none
    /// are stored.
    /// </summary>
    public static List<CircuitoPisoTramo> LoadCircuitoPisoTramos()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.CircuitoPisoTramos, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.CircuitoPisoTramos ?? new();
        });
    }

    /// <summary>
    /// Writes only CircuitoPisoTramos; the run lengths are stored exactly as given, with no
    /// recalculation here.
    /// </summary>
    public static void SaveCircuitoPisoTramos(List<CircuitoPisoTramo> tramos)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.CircuitoPisoTramos,
                new ProjectFileData { CircuitoPisoTramos = tramos },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Tramos de piso guardados",
                    StatusDetail = $"{tramos.Count} registros en {DataStoreDomains.CircuitoPisoTramos}.dat",
                });
        });
    }

    /// <summary>
    /// Resource-set rows load from the ConjuntosRecurso domain, separate from the electrical sets.
    /// </summary>
    public static List<ConjuntoRecursoRow> LoadConjuntosRecurso()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.ConjuntosRecurso, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.ConjuntosRecurso ?? new();
        });
    }

    /// <summary>
    /// conjuntosRecurso must be non-null, because its Count is read to build the status detail.
    /// </summary>
    public static void SaveConjuntosRecurso(List<ConjuntoRecursoRow> conjuntosRecurso)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.ConjuntosRecurso,
                new ProjectFileData { ConjuntosRecurso = conjuntosRecurso },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Conjuntos y recursos guardados",
                    StatusDetail = $"{conjuntosRecurso.Count} registros en {DataStoreDomains.ConjuntosRecurso}.dat",
                });
        });
    }

    /// <summary>
    /// Partida rules load from the CommercialPartidaRules domain, with the same empty-list fallback
    /// as the other list loaders.
    /// </summary>
    public static List<CommercialPartidaRule> LoadCommercialPartidaRules()
    {
        return ProjectDataStore.WithCurrentProjectLock(() =>
        {
            var bytes = ProjectDataStore.TryReadCurrentDomain(DataStoreDomains.CommercialPartidaRules, out var found);
            if (!found) return new();
            var data = DomainJsonSerializer.Deserialize(bytes, ProjectFileDataJsonContext.Default.ProjectFileData);
            return data?.CommercialPartidaRules ?? new();
        });
    }

    /// <summary>
    /// Writes only CommercialPartidaRules; the detail reports the row count and the domain file
    /// name.
    /// </summary>
    public static void SaveCommercialPartidaRules(List<CommercialPartidaRule> rows)
    {
        ProjectDataStore.WithCurrentProjectLock(() =>
        {
            ProjectDataStore.WriteCurrentDomain(
                DataStoreDomains.CommercialPartidaRules,
                new ProjectFileData { CommercialPartidaRules = rows },
                ProjectFileDataJsonContext.Default.ProjectFileData,
                new ProjectDomainOptions
                {
                    StatusMessage = "Reglas de partidas guardadas",
                    StatusDetail = $"{rows.Count} registros en {DataStoreDomains.CommercialPartidaRules}.dat",
                });
        });
    }
}
