/*
 * Keeps the coefficients tab's per-family rows in `_vm.CoefFactors` in step with a presentation
 * report built from the project info and the takeoff, and carries out the user actions that change
 * family markups and discounts. Most editing actions follow one sequence: check `CanEdit`, ask for
 * confirmation, push an undo point, set `SuppressCoefRefresh` while writing through the session,
 * refresh labels, chips and cost, then clear the flag in `finally`. `SyncCoefFactors` and
 * `RefreshCoefEstados` store the report in `_vm.InformeFamilias`. `FamiliaCaeEnFactor` later reads
 * it to map families onto rows when `AttachCoefPresentation` totals cost and sale. Rows created
 * here get `CommitFamilyMarkup` and `CommitFamilyDiscount` as callbacks, so per-row edits return
 * to this class.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Costo;

/// <summary>
/// Coeficientes / factores de presentación por familia del tab Coeficientes:
/// carga y sincronización de filas, presets, restauración, edición por familia,
/// atajos para copiar desde otro presupuesto y construcción de las vistas de presentación.
/// </summary>
internal sealed class CostoCoeficientesCoordinator
{
    /// <summary>
    /// Base family names. A bucket whose normalized key matches one of these stays visible even
    /// when it has no families, is not configured and is not a custom family.
    /// </summary>
    private static readonly string[] FamiliasBase =
    [
        "Conductores",
        "Equipos",
        "Tableros",
        "Iluminación",
        "Canalización",
        "Accesorios",
        "Enchufes y tomacorrientes",
        "Movimientos",
        "Comisionamiento"
    ];

    /// <summary>
    /// All state lives in this view model and its session; the coordinator holds none of its own
    /// besides this reference.
    /// </summary>
    private readonly CostoViewModel _vm;

    public CostoCoeficientesCoordinator(CostoViewModel vm)
        => _vm = vm;

    /// <summary>
    /// Works in three passes. It first drops rows whose normalized key matches no visible bucket,
    /// then creates or updates a row for each bucket, then reorders rows to bucket order. Keys are
    /// always compared after `Normalize` and ignoring case, so "tableros" and "Tableros" land on
    /// the same row.
    /// </summary>
    public void SyncCoefFactors()
    {
        var informe = PresentacionFamiliasInforme.Construir(_vm.Session.ProjectInfo, _vm.Session.Cubicacion);
        _vm.InformeFamilias = informe;
        var buckets = informe.Buckets
            .Where(b => EsFilaVisible(b, _vm.Session.ProjectInfo))
            .ToList();

        // Iterates over a `ToList` copy because rows are removed from the collection inside the
        // loop.
        foreach (var row in _vm.CoefFactors.ToList())
        {
            if (!buckets.Any(b => string.Equals(b.Clave, FamilyPresentationDefaults.Normalize(row.FamilyKey), StringComparison.OrdinalIgnoreCase)))
                _vm.CoefFactors.Remove(row);
        }

        foreach (var bucket in buckets)
        {
            var row = _vm.CoefFactors.FirstOrDefault(f =>
                string.Equals(FamilyPresentationDefaults.Normalize(f.FamilyKey), bucket.Clave, StringComparison.OrdinalIgnoreCase));
            // A new row takes the bucket's `Nombre` in its first and third arguments, plus the
            // label and markup. Its commit callbacks point back to this coordinator.
            if (row is null)
            {
                row = new CoefFactorVm(
                    bucket.Nombre,
                    bucket.Etiqueta,
                    bucket.Nombre,
                    bucket.Markup,
                    CommitFamilyMarkup,
                    CommitFamilyDiscount);
                _vm.CoefFactors.Add(row);
            }
            else
            {
                // Existing rows are refreshed with the report's markup and discount through the
                // Silent setters rather than through the commit callbacks.
                row.SetValueSilent(bucket.Markup);
                row.SetDiscountSilent(bucket.DescuentoPct);
            }
            // Example: a bucket with 3 families, of which only 1 is configured, gets
            // `sinConfigurar` = 2 and a total of 3.
            var sinConfigurar = bucket.Familias.Count(f => !f.Configurada);
            row.SetEstado(bucket.Origen, bucket.FactorAplicado, sinConfigurar, bucket.Familias.Count);
        }

        var orderNow = buckets.Select(b => b.Clave).ToList();
        var orderCurrent = _vm.CoefFactors.Select(f => FamilyPresentationDefaults.Normalize(f.FamilyKey)).ToList();
        // Rebuilds the collection only when the order actually differs. `First` always finds a row
        // here, because the previous loop ensured one per bucket. The same row objects are
        // re-added in bucket order.
        if (!orderNow.SequenceEqual(orderCurrent, StringComparer.OrdinalIgnoreCase))
        {
            var rows = orderNow
                .Select(clave => _vm.CoefFactors.First(f =>
                    string.Equals(FamilyPresentationDefaults.Normalize(f.FamilyKey), clave, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            _vm.CoefFactors.Clear();
            foreach (var row in rows)
                _vm.CoefFactors.Add(row);
        }
    }

    /// <summary>
    /// A bucket is visible when it has families, is configured, appears in the project's
    /// `FamiliasPersonalizadas`, or matches a base family, checked in that order. A null custom
    /// list makes that check false through `?.` and `== true`. Invisible buckets lose their rows in
    /// `SyncCoefFactors`.
    /// </summary>
    private static bool EsFilaVisible(BucketPresentacionInfo bucket, ProjectInfoRow project)
    {
        if (bucket.Familias.Count > 0)
            return true;
        if (bucket.Configurada)
            return true;
        if (project.FamiliasPersonalizadas?.Any(p => string.Equals(
                FamilyPresentationDefaults.Normalize(p),
                bucket.Clave,
                StringComparison.OrdinalIgnoreCase)) == true)
            return true;
        return FamiliasBase.Any(f => string.Equals(
            FamilyPresentationDefaults.Normalize(f),
            bucket.Clave,
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the current markup and discount for each row from the session, so the effective labels
    /// reflect session values rather than the row's own text.
    /// </summary>
    public void RefreshCoefEffectiveLabels()
    {
        foreach (var row in _vm.CoefFactors)
        {
            var markup = _vm.Session.GetFamilyMarkup(row.FamilyKey);
            var discount = _vm.Session.GetFamilyDiscountPct(row.FamilyKey);
            row.SetEffectiveSilent(markup, discount);
        }
    }

    /// <summary>
    /// A preset counts as absent when it is null or has no factors. A `GuardadoEn` of
    /// `DateTime.MinValue` is shown as a dash; other dates use the current culture's short date
    /// format.
    /// </summary>
    public void UpdateCostosPresetHint(ProjectInfoRow project)
    {
        var stored = project.CostosPreset;
        if (stored is null || stored.Factores is null || stored.Factores.Count == 0)
        {
            _vm.CostosPresetHint = "Sin preset guardado en este proyecto";
            _vm.NotifyCostosPresetStateChanged();
            return;
        }

        var when = stored.GuardadoEn > DateTime.MinValue
            ? stored.GuardadoEn.ToString("d", CultureInfo.CurrentCulture)
            : "—";
        _vm.CostosPresetHint = $"{stored.Etiqueta} · guardado {when}";
        _vm.NotifyCostosPresetStateChanged();
    }

    /// <summary>
    /// Order matters here. Rows are synced from the report first, then each row is overwritten with
    /// the session's markup and discount, so session values win over the bucket's. After that come
    /// the effective labels, the preset hint and the project-level percentages.
    /// </summary>
    public void RefreshCoeficientesSection(ProjectInfoRow project)
    {
        SyncCoefFactors();
        foreach (var row in _vm.CoefFactors)
        {
            row.SetValueSilent(_vm.Session.GetFamilyMarkup(row.FamilyKey));
            row.SetDiscountSilent(_vm.Session.GetFamilyDiscountPct(row.FamilyKey));
        }

        RefreshCoefEffectiveLabels();
        UpdateCostosPresetHint(project);
        _vm.SetGastosGeneralesSilent(project.GastosGeneralesPct);
        _vm.SetUtilidadSilent(project.UtilidadPct);
        _vm.SetValorAgregadoEquiposSilent(project.ValorAgregadoEquiposPct);
        _vm.SetFerreteriaSilent(project.FerreteriaActiva, project.FerreteriaPct);
        // Shows "Margen s/ venta" only when `MarkupMethod` is "SobreVenta" and the Excel policy is
        // off. With the Excel policy on it shows "Utilidades (aditiva)", otherwise "Utilidades".
        _vm.UtilidadPolicyLabel =
            string.Equals(project.MarkupMethod, "SobreVenta", StringComparison.OrdinalIgnoreCase)
            && !project.PoliticaCostosExcel
            ? "Margen s/ venta"
            : project.PoliticaCostosExcel ? "Utilidades (aditiva)" : "Utilidades";
        _vm.SetPoliticaCostosExcelSilent(project.PoliticaCostosExcel);
        _vm.SetUsarFactoresPresentacionFamiliaSilent(project.UsarFactoresPresentacionFamilia);
        _vm.MoInstalacion.Load(project);
        _vm.UpdateCoefChips();
        _vm.RebuildPrecioFamiliaChips();
    }

    /// <summary>
    /// Row callback for a markup edit. It returns early when the view is read-only or the value
    /// equals the session's, which avoids a recalculation. It writes with `syncTakeoff: false`,
    /// then re-derives row states, because a set factor can change a bucket's configured status. It
    /// then syncs the GG/UT factors into the takeoff and refreshes cost; `SuppressCoefRefresh` is
    /// cleared in `finally` even if a step throws.
    /// </summary>
    public void CommitFamilyMarkup(string familyKey, decimal value)
    {
        if (!_vm.CanEdit || _vm.Session.GetFamilyMarkup(familyKey) == value)
            return;
        _vm.SuppressCoefRefresh = true;
        try
        {
            _vm.Session.SetFamilyMarkup(familyKey, value, syncTakeoff: false);
            RefreshCoefEstados();
            RefreshCoefEffectiveLabels();
            _vm.UpdateCoefChips();
            _vm.Session.SyncCubicacionGgUtFactorsFromVariables();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Same sequence as `CommitFamilyMarkup`, applied to the family discount percentage.
    /// </summary>
    public void CommitFamilyDiscount(string familyKey, decimal pct)
    {
        if (!_vm.CanEdit || _vm.Session.GetFamilyDiscountPct(familyKey) == pct)
            return;
        _vm.SuppressCoefRefresh = true;
        try
        {
            _vm.Session.SetFamilyDiscountPct(familyKey, pct, syncTakeoff: false);
            RefreshCoefEstados();
            RefreshCoefEffectiveLabels();
            _vm.UpdateCoefChips();
            _vm.Session.SyncCubicacionGgUtFactorsFromVariables();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Rebuilds the report and updates only the state of the existing rows; it neither adds nor
    /// removes rows. A row whose key has no bucket keeps its previous state.
    /// </summary>
    public void RefreshCoefEstados()
    {
        var informe = PresentacionFamiliasInforme.Construir(_vm.Session.ProjectInfo, _vm.Session.Cubicacion);
        _vm.InformeFamilias = informe;
        foreach (var row in _vm.CoefFactors)
        {
            var clave = FamilyPresentationDefaults.Normalize(row.FamilyKey);
            var bucket = informe.Buckets.FirstOrDefault(b =>
                string.Equals(b.Clave, clave, StringComparison.OrdinalIgnoreCase));
            if (bucket is null)
                continue;
            var sinConfigurar = bucket.Familias.Count(f => !f.Configurada);
            row.SetEstado(bucket.Origen, bucket.FactorAplicado, sinConfigurar, bucket.Familias.Count);
        }
    }

    /// <summary>
    /// Stores a snapshot of the family factors and the project percentages in the project itself.
    /// Every row's markup is saved, but only discounts above zero, so a restore treats a missing
    /// discount as 0.
    /// </summary>
    public void SaveCostosPreset()
    {
        if (!_vm.CanEdit)
            return;
        var project = _vm.Session.ProjectInfo;
        // The label falls back to "Preset del proyecto" when the project name is blank.
        var factores = new CostosCoeficientesPresetRow
        {
            Etiqueta = string.IsNullOrWhiteSpace(project.Nombre)
                ? "Preset del proyecto"
                : $"Preset · {project.Nombre}",
            GuardadoEn = AppClock.Now,
            GastosGeneralesPct = project.GastosGeneralesPct,
            UtilidadPct = project.UtilidadPct,
            ValorAgregadoEquiposPct = project.ValorAgregadoEquiposPct,
            PoliticaCostosExcel = project.PoliticaCostosExcel
        };
        foreach (var row in _vm.CoefFactors)
        {
            // Indexer assignment, so a repeated family key keeps the last value.
            factores.Factores[row.FamilyKey] = _vm.Session.GetFamilyMarkup(row.FamilyKey);
            var disc = _vm.Session.GetFamilyDiscountPct(row.FamilyKey);
            if (disc > 0m)
                factores.DescuentosFamiliaPct[row.FamilyKey] = disc;
        }
        project.CostosPreset = factores;
        _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        UpdateCostosPresetHint(project);
    }

    /// <summary>
    /// Does nothing without a stored preset or when the user declines. Rows whose key is missing
    /// from the preset get markup 1 and discount 0, so families added after the save are reset
    /// rather than kept.
    /// </summary>
    public void RestoreCostosPreset()
    {
        if (!_vm.CanEdit)
            return;
        var project = _vm.Session.ProjectInfo;
        var stored = project.CostosPreset;
        if (stored is null || stored.Factores is null || stored.Factores.Count == 0)
            return;

        if (!_vm.ConfirmAction(
                "Restaurar preset",
                $"¿Desea restaurar los factores y márgenes guardados ({stored.Etiqueta})?\n\n" +
                "Esta acción sobrescribirá los valores actuales de las familias."))
        {
            return;
        }

        // The undo point is pushed before any value changes, so a single undo reverts the whole
        // restore.
        _vm.Undo?.PushUndoPoint(_vm.Session, $"Restaurar preset de costos «{stored.Etiqueta}»");
        _vm.SuppressCoefRefresh = true;
        try
        {
            foreach (var row in _vm.CoefFactors)
            {
                var markup = stored.Factores.TryGetValue(row.FamilyKey, out var value) ? value : 1m;
                _vm.Session.SetFamilyMarkup(row.FamilyKey, markup, syncTakeoff: true);
                var discount = stored.DescuentosFamiliaPct.TryGetValue(row.FamilyKey, out var pct) ? pct : 0m;
                _vm.Session.SetFamilyDiscountPct(row.FamilyKey, discount, syncTakeoff: true);
                row.SetValueSilent(markup);
                row.SetDiscountSilent(discount);
            }
            project.GastosGeneralesPct = stored.GastosGeneralesPct;
            project.UtilidadPct = stored.UtilidadPct;
            project.ValorAgregadoEquiposPct = stored.ValorAgregadoEquiposPct;
            project.PoliticaCostosExcel = stored.PoliticaCostosExcel;
            // Turning the Excel policy on forces "SobreCosto"; otherwise the current markup method
            // is kept.
            project.MarkupMethod = stored.PoliticaCostosExcel ? "SobreCosto" : project.MarkupMethod;
            _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            _vm.SetGastosGeneralesSilent(stored.GastosGeneralesPct);
            _vm.SetUtilidadSilent(stored.UtilidadPct);
            _vm.SetValorAgregadoEquiposSilent(stored.ValorAgregadoEquiposPct);
            _vm.SetPoliticaCostosExcelSilent(stored.PoliticaCostosExcel);
            _vm.UtilidadPolicyLabel = stored.PoliticaCostosExcel ? "Utilidades (aditiva)" : "Utilidades";
            RefreshCoefEffectiveLabels();
            _vm.UpdateCoefChips();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Pins the factor currently in effect as an explicit project value, for buckets that have
    /// families but no `MarkupFactor_` variable yet. Buckets whose families show more than one
    /// distinct effective factor are skipped and listed to the user as ambiguous.
    /// </summary>
    public void FreezeCurrentFactors()
    {
        if (!_vm.CanEdit)
            return;
        var informe = PresentacionFamiliasInforme.Construir(_vm.Session.ProjectInfo, _vm.Session.Cubicacion);
        var variables = _vm.Session.ProjectInfo.Variables;
        var backfill = new List<(string Key, decimal Value)>();
        var ambiguas = new List<string>();

        foreach (var bucket in informe.Buckets)
        {
            // The existence check uses the bucket's `Clave`, while the value is later written
            // under the bucket's `Nombre`.
            if (bucket.Familias.Count == 0 || variables.ContainsKey("MarkupFactor_" + bucket.Clave))
                continue;
            var factores = bucket.Familias.Select(f => f.FactorEfectivo).Distinct().ToList();
            if (factores.Count > 1)
            {
                ambiguas.Add(bucket.Nombre);
                continue;
            }
            var factor = factores[0];
            var discount = bucket.DescuentoPct;
            // The effective factor already includes the discount, so the discount is divided back
            // out. Example: effective 1.08 with a 10% discount gives 1.08 / 0.90 = 1.20, then
            // rounded to two decimals away from zero.
            var raw = discount > 0m ? factor / (1m - discount / 100m) : factor;
            backfill.Add((bucket.Nombre, decimal.Round(raw, 2, MidpointRounding.AwayFromZero)));
        }

        // `ConfirmAction` is used here only as a message; its answer is ignored and nothing is
        // written.
        if (backfill.Count == 0)
        {
            _vm.ConfirmAction(
                "Fijar factores actuales",
                "No hay familias sin configurar en este proyecto: todos los factores ya son valores propios.");
            return;
        }

        var resumen = string.Join("\n", backfill.Select(
            p => $"· {p.Key}: {p.Value:0.00}×"));
        var alerta = ambiguas.Count > 0
            ? "\n\nSe dejan sin fijar porque tienen familias con factores distintos: " +
              string.Join(", ", ambiguas) + "."
            : string.Empty;

        if (!_vm.ConfirmAction(
                "Fijar factores actuales",
                "Se guardaran como valores propios del proyecto. Los numeros no cambian.\n\n" +
                resumen + alerta + "\n\n¿Continuar?"))
        {
            return;
        }

        _vm.Undo?.PushUndoPoint(_vm.Session, "Fijar factores actuales");
        _vm.SuppressCoefRefresh = true;
        try
        {
            // Uses `syncTakeoff: true`, then rebuilds the rows, because pinned buckets now count
            // as configured.
            foreach (var (familia, markup) in backfill)
                _vm.Session.SetFamilyMarkup(familia, markup, syncTakeoff: true);
            SyncCoefFactors();
            _vm.Session.SyncCubicacionGgUtFactorsFromVariables();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Copies the markup and discount variables, the price-family assignments and the default
    /// markup factor from a recent project chosen in a dialog. Missing files are filtered out
    /// before the dialog opens.
    /// </summary>
    public void LoadConfigFromOtherProject()
    {
        if (!_vm.CanEdit)
            return;

        var recientes = new RecentProjectsService(WpfAppHost.Current?.UserPreferencesStore)
            .GetProjects()
            .Where(p => !p.IsMissing)
            .ToList();
        if (recientes.Count == 0)
        {
            _vm.ConfirmAction(
                "Cargar configuración",
                "No hay presupuestos recientes disponibles para cargar.");
            return;
        }

        var owner = System.Windows.Application.Current?.MainWindow;
        var dialog = new CargarConfiguracionDialog(recientes);
        if (owner is not null)
            dialog.Owner = owner;
        dialog.ShowDialog();
        if (!dialog.Accepted || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            return;

        ProjectFileData snapshot;
        try
        {
            // A read failure is reported and ends the action before anything in the current
            // project changes.
            snapshot = MileTo.Infrastructure.SQLiteProjectStore.LoadSnapshot(dialog.SelectedPath);
        }
        catch (Exception ex)
        {
            _vm.ConfirmAction(
                "Cargar configuración",
                $"No se pudo leer el presupuesto:\n{ex.Message}");
            return;
        }

        var project = snapshot.Proyecto;
        var factores = project?.Variables?.Where(k =>
            k.Key.StartsWith("MarkupFactor_", StringComparison.OrdinalIgnoreCase)).ToList()
            ?? [];
        // Only factors are required to continue; discounts and assignments may be empty.
        if (factores.Count == 0)
        {
            _vm.ConfirmAction(
                "Cargar configuración",
                "Ese presupuesto no tiene factores de presentación configurados: no hay nada que copiar.");
            return;
        }
        var descuentos = project?.Variables?.Where(k =>
            k.Key.StartsWith("MarkupDiscount_", StringComparison.OrdinalIgnoreCase)).ToList()
            ?? [];
        var asignaciones = project?.FamiliasPrecioAsignadas
            ?? new Dictionary<string, string>();

        // `[13..]` strips the 13-character "MarkupFactor_" prefix, so "MarkupFactor_Tableros" is
        // listed as "Tableros".
        var resumen = string.Join("\n", factores
            .OrderBy(f => f.Key)
            .Select(f => $"· {f.Key[13..]}: {f.Value:0.00}×"));
        var extra = asignaciones.Count > 0
            ? "\n\nAsignaciones de familias: " +
              string.Join(", ", asignaciones.Select(a => $"{a.Key} → {a.Value}")) + "."
            : string.Empty;

        if (!_vm.ConfirmAction(
                "Cargar configuración",
                $"Se copiará desde «{Path.GetFileNameWithoutExtension(dialog.SelectedPath)}»:\n\n" +
                resumen + extra + "\n\n¿Continuar?"))
        {
            return;
        }

        _vm.Undo?.PushUndoPoint(_vm.Session, "Cargar configuración de otro presupuesto");
        _vm.SuppressCoefRefresh = true;
        try
        {
            foreach (var item in factores)
                _vm.Session.SetFamilyMarkup(item.Key[13..], item.Value, syncTakeoff: true);
            // `[15..]` strips the 15-character "MarkupDiscount_" prefix in the same way.
            foreach (var item in descuentos)
                _vm.Session.SetFamilyDiscountPct(item.Key[15..], item.Value, syncTakeoff: true);

            // The assignments replace the current ones wholesale; an empty source clears them. The
            // new dictionary compares keys ignoring case.
            _vm.Session.ProjectInfo.FamiliasPrecioAsignadas =
                new Dictionary<string, string>(asignaciones, StringComparer.OrdinalIgnoreCase);
            // The default factor is copied only when the source value is above zero.
            if (project is not null && project.MarkupFactorPorDefecto > 0m)
                _vm.Session.ProjectInfo.MarkupFactorPorDefecto = project.MarkupFactorPorDefecto;
            _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);

            SyncCoefFactors();
            _vm.Session.SyncCubicacionGgUtFactorsFromVariables();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// For each row, it sums the CLP cost, UF cost and share of every family that falls into it. It
    /// then applies the presentation factor derived from the row's markup and discount text, and
    /// accumulates totals for the cost, sale and delta labels.
    /// </summary>
    public void AttachCoefPresentation()
    {
        decimal costoUf = 0m, ventaUf = 0m, costoClp = 0m, ventaClp = 0m;
        foreach (var factor in _vm.CoefFactors)
        {
            decimal caeClp = 0m, caeUf = 0m;
            double share = 0;
            foreach (var fam in _vm.Familias)
            {
                if (!FamiliaCaeEnFactor(factor, fam.Familia))
                    continue;
                caeClp += fam.TotalClp;
                caeUf += fam.TotalUf;
                share += fam.Share;
            }

            // Unparseable text falls back to a 1.00 markup and a 0 discount.
            var value = ParseCoef(factor.ValueText, 1.00m);
            var discount = ParseCoef(factor.DiscountText, 0m);
            var presentation = ExcelCostosBridge.PresentationFactor(value, discount);
            var ventaFamClp = caeClp * presentation;
            // With a known UF value, the UF sale is converted from the CLP sale. Otherwise the UF
            // cost is scaled by the same presentation factor.
            var ventaFamUf = _vm.CurrentValorUf > 0m
                ? PriceConversion.ClpToUf(ventaFamClp, _vm.CurrentValorUf)
                : caeUf * presentation;
            // The formatted cost and sale are null when the row has no CLP cost.
            factor.SetPresentation(
                caeUf,
                ventaFamUf,
                share,
                caeClp > 0m ? _vm.FormatMoneyPrimary(caeClp) : null,
                caeClp > 0m ? _vm.FormatMoneyPrimary(ventaFamClp) : null);

            costoUf += caeUf;
            ventaUf += ventaFamUf;
            costoClp += caeClp;
            ventaClp += ventaFamClp;
        }

        // Totals prefer the CLP sums and fall back to converting the UF sums at the current UF
        // value when those are zero.
        var currentCostoClp = costoClp > 0m
            ? costoClp
            : PriceConversion.UfToClp(costoUf, _vm.CurrentValorUf);
        var currentVentaClp = ventaClp > 0m
            ? ventaClp
            : PriceConversion.UfToClp(ventaUf, _vm.CurrentValorUf);
        // Each label shows a dash when its UF total is zero.
        _vm.FamCostoLabel = costoUf > 0m ? _vm.FormatMoneyPrimary(currentCostoClp) : "—";
        _vm.FamVentaLabel = ventaUf > 0m ? _vm.FormatMoneyPrimary(currentVentaClp) : "—";
        var delta = _vm.FormatMoneyPair(currentVentaClp - currentCostoClp);
        var signo = currentVentaClp - currentCostoClp >= 0m ? "+" : string.Empty;
        // The secondary amount is appended in parentheses only when it is non-empty; a
        // non-negative delta gets an explicit plus sign.
        _vm.FamDeltaLabel = costoUf > 0m
            ? (delta.Secondary.Length == 0 ? signo + delta.Primary : $"{signo}{delta.Primary} ({delta.Secondary})")
            : "—";
    }

    /// <summary>
    /// Decides whether a family name belongs to a row, trying in order: a direct name match against
    /// the row's key, name or map; a match on one of the row's price-family chips by name,
    /// normalized key or canonical key; and finally the report's resolved target, compared with the
    /// row's normalized key. Blank names never match.
    /// </summary>
    private bool FamiliaCaeEnFactor(CoefFactorVm factor, string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return false;
        if (string.Equals(nombre, factor.FamilyKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(nombre, factor.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(nombre, factor.Map, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var canonica = ElectricalFamilyCatalog.ClaveCanonica(nombre);
        var normalizada = FamilyPresentationDefaults.Normalize(nombre);
        foreach (var chip in factor.FamiliasPrecio)
        {
            if (string.Equals(chip.Nombre, nombre, StringComparison.OrdinalIgnoreCase)
                || string.Equals(chip.Clave, normalizada, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ElectricalFamilyCatalog.ClaveCanonica(chip.Nombre), canonica, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // When there is no report, or it cannot resolve the name, the natural canonical target of
        // the normalized name is used instead.
        var objetivo = _vm.InformeFamilias?.Resolver(nombre)?.ClaveObjetivo
            ?? FamilyPresentationDefaults.NaturalCanonicalTarget(normalizada);
        var factorKey = FamilyPresentationDefaults.Normalize(factor.FamilyKey);
        return string.Equals(objetivo, factorKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the text, drops a trailing percent sign and turns commas into dots before parsing with
    /// the invariant culture. "1,25" gives 1.25 and "10%" gives 10. "1,250.5" becomes "1.250.5",
    /// fails to parse and returns the fallback.
    /// </summary>
    public static decimal ParseCoef(string? text, decimal fallback)
    {
        var clean = (text ?? "").Trim().TrimEnd('%').Replace(',', '.');
        return decimal.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    /// <summary>
    /// Sets every row to markup 1.00 and discount 0 in both the session and the row. The
    /// project-level percentages are left as they are.
    /// </summary>
    public void ResetCoeficientes()
    {
        if (!_vm.CanEdit)
            return;
        if (!_vm.ConfirmAction(
                "Restablecer factores",
                "¿Desea restablecer todos los factores de familia a 1.00× y eliminar los descuentos aplicados? " +
                "Se perderán las personalizaciones actuales."))
        {
            return;
        }

        _vm.Undo?.PushUndoPoint(_vm.Session, "Restablecer factores de familia");
        _vm.SuppressCoefRefresh = true;

        try
        {
            foreach (var row in _vm.CoefFactors)
            {
                _vm.Session.SetFamilyMarkup(row.FamilyKey, 1.00m, syncTakeoff: true);
                _vm.Session.SetFamilyDiscountPct(row.FamilyKey, 0m, syncTakeoff: true);
                row.SetValueSilent(1.00m);
                row.SetDiscountSilent(0m);
            }

            RefreshCoefEffectiveLabels();
            _vm.UpdateCoefChips();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Families missing from the standard preset get 1.30.
    /// </summary>
    public void LoadCoeficientesEstandar()
        => ApplyCoefPreset(ExcelCostosBridge.PresetFactoresEstandar, 1.30m, "Factores Estándar");

    /// <summary>
    /// Families missing from the typical preset get 1.14.
    /// </summary>
    public void LoadTipicosCoeficientes()
        => ApplyCoefPreset(ExcelCostosBridge.PresetFactoresTipicos, 1.14m, "Factores Típicos");

    /// <summary>
    /// Overwrites only the family markups, leaving discounts untouched, and applies the standard
    /// policy to the project. The view's percentage fields are then set to fixed values of 5, 8 and
    /// 3 with the Excel policy on, rather than read back from the project.
    /// </summary>
    public void ApplyCoefPreset(IReadOnlyDictionary<string, decimal> preset, decimal fallback, string presetName)
    {
        if (!_vm.CanEdit)
            return;
        if (!_vm.ConfirmAction(
                "Aplicar factores predefinidos",
                $"¿Desea aplicar los factores y márgenes «{presetName}»?\n\n" +
                "Esta acción sobrescribirá los factores por familia y los porcentajes de gastos generales y utilidad."))
        {
            return;
        }

        _vm.Undo?.PushUndoPoint(_vm.Session, $"Aplicar preset «{presetName}»");
        _vm.SuppressCoefRefresh = true;

        try
        {
            foreach (var row in _vm.CoefFactors)
            {
                var markup = preset.TryGetValue(row.FamilyKey, out var value) ? value : fallback;
                _vm.Session.SetFamilyMarkup(row.FamilyKey, markup, syncTakeoff: true);
                row.SetValueSilent(markup);
            }

            ExcelCostosBridge.ApplyPoliticaEstandar(_vm.Session.ProjectInfo);
            _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);

            _vm.SetGastosGeneralesSilent(5.0m);
            _vm.SetUtilidadSilent(8.0m);
            _vm.SetValorAgregadoEquiposSilent(3.0m);
            _vm.SetPoliticaCostosExcelSilent(true);
            _vm.UtilidadPolicyLabel = "Utilidades (aditiva)";

            RefreshCoefEffectiveLabels();
            _vm.UpdateCoefChips();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    /// <summary>
    /// Turns on the Excel cost policy when the view is editable and the policy is off, then always
    /// recalculates cost.
    /// </summary>
    public void ApplyCoeficientes()
    {
        if (_vm.CanEdit && !_vm.Session.ProjectInfo.PoliticaCostosExcel)
        {
            _vm.Session.ProjectInfo.PoliticaCostosExcel = true;
            _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            _vm.SetPoliticaCostosExcelSilent(true);
            _vm.UtilidadPolicyLabel = "Utilidades (aditiva)";
        }

        _vm.RefreshCostOnly();
        // Raises `CoefAppliedFlash` for 700 ms. The `DispatcherTimer` runs its tick on the UI
        // thread and stops itself on the first tick, so the flag is cleared exactly once.
        _vm.CoefAppliedFlash = true;
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(700)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _vm.CoefAppliedFlash = false;
        };
        timer.Start();
    }
}
