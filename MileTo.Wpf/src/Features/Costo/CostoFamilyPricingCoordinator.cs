/*
 * Keeps the price-family chips of the cost view in step with the factor rows of the shared
 * CostoViewModel and with the project's saved assignments. RebuildPrecioFamiliaChips lists the
 * families, prunes stale assignments, and puts each chip in a row or in the free list.
 * MovePrecioFamilia and ElegirFamiliaPrecio move a single chip, save the new assignment and
 * refresh costs. The dialog entry points change the project's families and then run the same
 * sequence: RefreshCostOnly, RebuildPrecioFamiliaChips, NotifyFamiliasChanged. Whenever costs are
 * refreshed from inside the coordinator, SuppressCoefRefresh is set and is always cleared in a
 * finally block.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Costo;

internal sealed class CostoFamilyPricingCoordinator
{
    private readonly CostoViewModel _vm;

    public CostoFamilyPricingCoordinator(CostoViewModel vm)
    {
        _vm = vm;
    }

    public void MovePrecioFamilia(PrecioFamiliaChipVm chip, string? targetFamilyKey)
    {
        if (!_vm.CanEdit || chip is null)
            return;

        // The row is looked up before the chip is detached, so a null or unmatched key simply
        // leaves target null and the chip becomes free.
        var target = _vm.CoefFactors.FirstOrDefault(f =>
            string.Equals(f.FamilyKey, targetFamilyKey, StringComparison.OrdinalIgnoreCase));
        // The chip is taken out of the free list and out of every row before it is re-added, so a
        // move never leaves a copy where it was.
        _vm.PrecioFamiliasLibres.Remove(chip);
        foreach (var f in _vm.CoefFactors)
            f.FamiliasPrecio.Remove(chip);

        if (target is null)
            _vm.PrecioFamiliasLibres.Add(chip);
        else
            target.FamiliasPrecio.Add(chip);
        _vm.NotifyHasPrecioFamiliasLibresChanged();

        _vm.Session.ProjectInfo.FamiliasPrecioAsignadas ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An empty string records a deliberate "free" choice, which FilaDeFamiliaPrecio reads back
        // as no row, unlike a missing key that falls back to the default placement.
        _vm.Session.ProjectInfo.FamiliasPrecioAsignadas[chip.Clave] = target?.FamilyKey ?? "";
        // Refresh work is suppressed only while these calls run, and the finally block clears the
        // flag even if one of them throws.
        _vm.SuppressCoefRefresh = true;
        try
        {
            _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            _vm.Session.SyncCubicacionGgUtFactorsFromVariables();
            _vm.RefreshCostOnly();
        }
        finally
        {
            _vm.SuppressCoefRefresh = false;
        }
    }

    public void RebuildPrecioFamiliaChips()
    {
        foreach (var f in _vm.CoefFactors)
            f.FamiliasPrecio.Clear();
        _vm.PrecioFamiliasLibres.Clear();

        var asignadas = _vm.Session.ProjectInfo.FamiliasPrecioAsignadas;
        var familias = EnumerarFamiliasPrecio();
        var clavesActivas = new HashSet<string>(
            familias.Select(FamilyPresentationDefaults.Normalize),
            StringComparer.OrdinalIgnoreCase);

        // Desasigna las entradas cuyas familias ya no aparecen en el listado actual.
        if (asignadas is { Count: > 0 })
        {
            // The keys are copied into a list first because entries are removed from the same
            // dictionary inside the loop.
            var obsoletas = asignadas.Keys.Where(k => !clavesActivas.Contains(k)).ToList();
            if (obsoletas.Count > 0)
            {
                foreach (var clave in obsoletas)
                    asignadas.Remove(clave);
                // The project is marked dirty only when something was actually pruned, so a plain
                // rebuild leaves the save state unchanged.
                _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
            }
        }

        foreach (var familia in familias)
        {
            var clave = FamilyPresentationDefaults.Normalize(familia);
            var chip = new PrecioFamiliaChipVm(familia, clave);
            var destino = FilaDeFamiliaPrecio(clave, asignadas);
            if (destino is null)
                _vm.PrecioFamiliasLibres.Add(chip);
            else
                destino.FamiliasPrecio.Add(chip);
            // A new chip is created for each family on every rebuild, so any state it shows has to
            // be published again here.
            PublicarEstadoChip(chip, familia);
        }

        _vm.NotifyHasPrecioFamiliasLibresChanged();
        foreach (var f in _vm.CoefFactors)
            f.RefrescarResumenFamilias();
    }

    public void AbrirGestionFamilias()
    {
        if (!_vm.CanEdit)
            return;

        // The callback lets the dialog refresh the cost view while it is still open, under the
        // same suppression that MovePrecioFamilia uses.
        var gestionVm = new GestionFamiliasViewModel(_vm.Session, _vm.PriceBank, () =>
        {
            _vm.SuppressCoefRefresh = true;
            try
            {
                _vm.RefreshCostOnly();
                RebuildPrecioFamiliaChips();
                _vm.NotifyFamiliasChanged();
            }
            finally
            {
                _vm.SuppressCoefRefresh = false;
            }
        });

        var owner = System.Windows.Application.Current?.MainWindow;
        var dialog = new GestionFamiliasDialog(gestionVm);
        if (owner is not null)
            dialog.Owner = owner;
        dialog.ShowDialog();

        // The refresh runs again once the modal dialog closes, so changes are picked up even if
        // the callback never fired.
        _vm.RefreshCostOnly();
        RebuildPrecioFamiliaChips();
        _vm.NotifyFamiliasChanged();
    }

    public void AgregarFamiliaPresentacion()
    {
        if (!_vm.CanEdit)
            return;
        var dialog = new AgregarFamiliaPresentacionDialog(
            _vm.CoefFactors.Select(f => f.FamilyKey).ToList());
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is not null)
            dialog.Owner = owner;
        if (dialog.ShowDialog() != true)
            return;

        var nombre = dialog.FamiliaNombre;
        var factor = dialog.FactorInicial;
        var clave = FamilyPresentationDefaults.Normalize(nombre);
        _vm.Session.ProjectInfo.FamiliasPersonalizadas ??= new List<string>();
        // The name is compared after normalization, so a name that differs only in case or form
        // from an existing custom family is not added twice, although its markup factor is still
        // set.
        if (!_vm.Session.ProjectInfo.FamiliasPersonalizadas.Any(f =>
                string.Equals(FamilyPresentationDefaults.Normalize(f), clave, StringComparison.OrdinalIgnoreCase)))
        {
            _vm.Session.ProjectInfo.FamiliasPersonalizadas.Add(nombre);
        }
        _vm.Session.SetFamilyMarkup(nombre, factor, true);
        _vm.Session.MarkDirty(ProjectDirtyScope.ProjectInfo);
        _vm.RefreshCostOnly();
        RebuildPrecioFamiliaChips();
        _vm.NotifyFamiliasChanged();
    }

    public void AbrirCatalogoFamilias(CoefFactorVm? fila)
    {
        if (fila is null || !_vm.IsFactoresFamiliaEditable)
            return;

        // The toggle state is read before every row is closed, so clicking an open row closes it
        // and clicking a closed row opens only that row. This keeps at most one catalog open,
        // which ElegirFamiliaPrecio relies on.
        var abrir = !fila.CatalogoAbierto;
        foreach (var f in _vm.CoefFactors)
            f.CatalogoAbierto = false;
        if (!abrir)
            return;

        LlenarCatalogoFamilias(fila);
        fila.CatalogoAbierto = true;
    }

    public void ElegirFamiliaPrecio(PrecioFamiliaPickVm? pick)
    {
        if (pick is null || pick.Bloqueada || !_vm.IsFactoresFamiliaEditable)
            return;
        var fila = _vm.CoefFactors.FirstOrDefault(f => f.CatalogoAbierto);
        if (fila is null)
            return;

        // An existing chip is reused wherever it sits, and a new one is created only when the
        // family has no chip yet.
        var chip = _vm.PrecioFamiliasLibres.FirstOrDefault(c => MismaFamilia(c, pick))
                   ?? _vm.CoefFactors.SelectMany(r => r.FamiliasPrecio)
                       .FirstOrDefault(c => MismaFamilia(c, pick))
                   ?? new PrecioFamiliaChipVm(pick.Nombre, pick.Clave);

        // Picking a family that is already in this row passes a null key, which frees it. Any
        // other pick moves the family into this row.
        MovePrecioFamilia(chip, pick.EnEstaFila ? null : fila.FamilyKey);
        if (fila.CatalogoAbierto)
            LlenarCatalogoFamilias(fila);
    }

    public void LlenarCatalogoFamilias(CoefFactorVm fila)
    {
        fila.Catalogo.Clear();
        foreach (var nombre in EnumerarFamiliasPrecio())
        {
            var clave = FamilyPresentationDefaults.Normalize(nombre);
            CoefFactorVm? duenio = null;
            foreach (var f in _vm.CoefFactors)
            {
                // The first row holding the key is the owner. A family owned by another row gets
                // true in the fourth argument, along with that row's name.
                if (f.FamiliasPrecio.Any(c => string.Equals(c.Clave, clave, StringComparison.OrdinalIgnoreCase)))
                {
                    duenio = f;
                    break;
                }
            }
            var enEstaFila = ReferenceEquals(duenio, fila);
            fila.Catalogo.Add(new PrecioFamiliaPickVm(nombre, clave, enEstaFila, duenio is not null && !enEstaFila, duenio?.Name ?? ""));
        }
    }

    public static bool MismaFamilia(PrecioFamiliaChipVm chip, PrecioFamiliaPickVm pick)
        => string.Equals(chip.Clave, pick.Clave, StringComparison.OrdinalIgnoreCase);

    public CoefFactorVm? FilaDeFamiliaPrecio(string clave, Dictionary<string, string>? map)
    {
        // A saved assignment takes priority. A key saved for a row that no longer exists finds no
        // match, and the chip becomes free.
        if (map is not null && map.TryGetValue(clave, out var assigned))
        {
            if (string.IsNullOrWhiteSpace(assigned))
                return null; // asignación vacía: el chip queda libre
            return _vm.CoefFactors.FirstOrDefault(f =>
                string.Equals(f.FamilyKey, assigned, StringComparison.OrdinalIgnoreCase));
        }

        // Sin asignación guardada:
        //  · corresponde a una fila de factor → esa fila.
        //  · si no, la fila del destino canónico natural, o libre.
        var directa = _vm.CoefFactors.FirstOrDefault(f =>
            string.Equals(FamilyPresentationDefaults.Normalize(f.FamilyKey), clave, StringComparison.Ordinal));
        if (directa is not null)
            return directa;
        // Example: a family with no saved entry and no row of its own goes to the row whose
        // normalized key equals NaturalCanonicalTarget of its key, or to the free list if no row
        // matches.
        var objetivo = FamilyPresentationDefaults.NaturalCanonicalTarget(clave);
        return _vm.CoefFactors.FirstOrDefault(f =>
            string.Equals(FamilyPresentationDefaults.Normalize(f.FamilyKey), objetivo, StringComparison.Ordinal));
    }

    public List<string> EnumerarFamiliasPrecio()
    {
        // With no price bank, only the trimmed, non-blank categories from the Cubicacion rows take
        // part. Price-bank categories are passed on as they come.
        var familias = _vm.PriceBank?.GetAll().Select(e => e.Categoria).ToList() ?? new List<string>();
        var derivadas = _vm.Session.Cubicacion?
            .Select(r => r.Categoria)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToList() ?? new List<string>();
        // Combina con las familias personalizadas y quita las ocultas.
        return ElectricalFamilyCatalog.CombinarFamiliasConOcultas(
                _vm.Session.ProjectInfo.FamiliasOcultas,
                _vm.Session.ProjectInfo.FamiliasPersonalizadas,
                familias.Concat(derivadas))
            .ToList();
    }

    private void PublicarEstadoChip(PrecioFamiliaChipVm chip, string nombre)
    {
        var inf = _vm.InformeFamilias;
        if (inf is null)
        {
            // With no family report loaded, every chip gets a null state and counts as not being
            // in the catalog.
            chip.SetEstado(null, false);
            return;
        }
        var info = inf.Resolver(nombre);
        var catalogo = inf.Familias.Any(f => string.Equals(f.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
        chip.SetEstado(info, catalogo);
    }

    public void UpdateCoefChips()
    {
        // With no rows, the labels show a neutral 1,00× and 0/0 instead of dividing by zero.
        if (_vm.CoefFactors.Count == 0)
        {
            _vm.CoefFactorMedioLabel = "1,00×";
            _vm.CoefActivasLabel = "0/0";
            return;
        }

        decimal sum = 0;
        var activas = 0;
        foreach (var f in _vm.CoefFactors)
        {
            var m = _vm.Session.GetFamilyPresentationFactor(f.FamilyKey);
            sum += m;
            // Only factors above 1 count as active. For example, 1.00, 1.20 and 1.10 give an
            // average of 1.10 and "2/3" active, with the average formatted by N2 in the current
            // culture.
            if (m > 1m)
                activas++;
        }

        _vm.CoefFactorMedioLabel = $"{sum / _vm.CoefFactors.Count:N2}×";
        _vm.CoefActivasLabel = $"{activas}/{_vm.CoefFactors.Count}";
    }
}
