using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using MileTo.Wpf.Infrastructure;
using MileTo.Wpf.Features.CubicacionSc;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class PrecioListaResumenVm : ViewModelBase
{
    /// <summary>
    /// This is the source list for every row on screen. filteredView is its default view, so rows
    /// added or removed here show up there once the view is refreshed.
    /// </summary>
    private readonly ObservableCollection<PrecioListaMaterialVm> allItems = new();
    private readonly BudgetProjectSession session;
    private readonly IPriceBankStore priceBankStore;
    private readonly ICollectionView filteredView;
    /// <summary>
    /// The bank is read once, in the constructor. FamiliasDisponibles, SugerirCodigo and the
    /// category checks in AgregarMaterial all use this snapshot, while the lookup methods query
    /// priceBankStore directly.
    /// </summary>
    private readonly List<PriceBankEntry> allBankEntries;
    private string searchText = "";
    private string activeFilter = "Todos";
    private bool autocompleteVisible;

    public ObservableCollection<FilterChipVm> Filters { get; } = new();
    public ObservableCollection<PriceBankSuggestionVm> AutocompleteResults { get; } = new();

    public string ActiveFilter
    {
        get => activeFilter;
        set
        {
            // The view and the KPIs refresh only when the value really changes. RefreshKpis also
            // rebuilds the chips, so each chip's IsActive follows the new filter.
            if (SetProperty(ref activeFilter, value))
            {
                filteredView?.Refresh();
                RefreshKpis();
            }
        }
    }

    public int TotalCount => allItems.Count;
    /// <summary>
    /// Both counts cover all items, not just the filtered ones. They are recomputed on every read,
    /// so they only reach the UI when RefreshKpis notifies them.
    /// </summary>
    public int ConPrecioCount => allItems.Count(x => !x.SinPrecio);
    public int SinPrecioCount => allItems.Count(x => x.SinPrecio);

    public bool AutocompleteVisible
    {
        get => autocompleteVisible;
        set => SetProperty(ref autocompleteVisible, value);
    }

    public ICollectionView Items => filteredView;

    public string SearchText
    {
        get => searchText;
        set
        {
            // A search changes which rows are visible but not the totals, so FilteredCount is the
            // only count notified here.
            if (SetProperty(ref searchText, value))
            {
                filteredView?.Refresh();
                OnPropertyChanged(nameof(FilteredCount));
            }
        }
    }

    /// <summary>
    /// The count comes from enumerating the view after its filter is applied. With 40 rows and "Sin
    /// precio" active over 3 unpriced rows, the result is 3.
    /// </summary>
    public int FilteredCount => filteredView?.Cast<object>().Count() ?? 0;

    /// <summary>
    /// Suggestions come from allItems, so project-only rows appear alongside bank rows. The query
    /// is trimmed and must be at least 2 characters: " ab " runs the search, while "a" leaves the
    /// results empty.
    /// </summary>
    public void SearchBank(string query)
    {
        AutocompleteResults.Clear();
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2) return;

        var q = query.Trim().ToLowerInvariant();
        foreach (var m in allItems)
        {
            var cod = (m.Codigo ?? "").ToLowerInvariant();
            var des = (m.Descripcion ?? "").ToLowerInvariant();
            if (cod.Contains(q) || des.Contains(q))
                AutocompleteResults.Add(new PriceBankSuggestionVm(
                    m.Codigo ?? "", m.Descripcion ?? "", m.Unidad ?? "", m.MatClp, m.MoClp));
        }
        // The popup is shown only when at least one code or description contains the query.
        AutocompleteVisible = AutocompleteResults.Count > 0;
    }

    /// <summary>
    /// Aplica la sugerencia seleccionada en autocompletado a un material (código, descripción, unidad y
    /// precios), fija FechaPrecio en la fecha de hoy y guarda el precio en la sesión.
    /// </summary>
    public void ApplySuggestion(PrecioListaMaterialVm target, PriceBankSuggestionVm suggestion)
    {
        target.Codigo = suggestion.Codigo;
        target.Descripcion = suggestion.Descripcion;
        target.Unidad = suggestion.Unidad;
        target.MatClp = suggestion.MatClp;
        target.MoClp = suggestion.MoClp;
        target.FechaPrecio = DateTime.Today;
        ActualizarPrecioEnSesion(target);
    }

    /// <summary>
    /// When autoFilterCodigo is not blank, it becomes the initial search text.
    /// </summary>
    public PrecioListaResumenVm(BudgetProjectSession session, IPriceBankStore priceBankStore, string autoFilterCodigo = "")
    {
        this.session = session;
        this.priceBankStore = priceBankStore;
        allBankEntries = priceBankStore.GetAll().ToList();

        // Bank rows are added first, ordered by code. Project-only rows are appended after them,
        // so the list shows a bank block followed by a project block.
        foreach (var entry in allBankEntries.OrderBy(x => x.Codigo))
            allItems.Add(new PrecioListaMaterialVm(entry, session));

        // Los códigos que solo existen en materiales de proyecto (no están en el banco de precios)
        // también aparecen en la lista y pueden actualizarse desde aquí.
        var codigosBanco = new HashSet<string>(
            allBankEntries.Select(e => CodeHelper.Normalize(e.Codigo)), StringComparer.Ordinal);
        // codigosBanco.Add returns false both for a code already in the bank and for one added by
        // an earlier material with the same normalized code. In either case the material is
        // skipped, so the first occurrence wins and blank codes never produce a row.
        foreach (var mat in session.Materiales.OrderBy(m => m.Codigo, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(mat.Codigo) || !codigosBanco.Add(CodeHelper.Normalize(mat.Codigo)))
                continue;
            allItems.Add(new PrecioListaMaterialVm(mat, session));
        }

        // The view is taken only after allItems is filled. Assigning Filter makes the view apply
        // FilterPredicate right away.
        filteredView = CollectionViewSource.GetDefaultView(allItems);
        filteredView.Filter = FilterPredicate;

        CalcularFaCommand = new RelayCommand(CalcularFa);
        // RefrescarFa fills the FA text and its indicators, and RefreshFilterChips builds the
        // first chips, before the UI binds.
        RefrescarFa();
        RefreshFilterChips();

        if (!string.IsNullOrWhiteSpace(autoFilterCodigo))
        {
            // The field is set directly instead of through the property, so SearchText is notified
            // and the view refreshed by hand.
            searchText = autoFilterCodigo;
            OnPropertyChanged(nameof(SearchText));
            filteredView.Refresh();
        }
    }

    private bool FilterPredicate(object obj)
    {
        // Objects that are not material rows never pass the filter.
        if (obj is not PrecioListaMaterialVm m) return false;

        if (activeFilter == "Con precio" && m.SinPrecio) return false;
        if (activeFilter == "Sin precio" && !m.SinPrecio) return false;

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The search is a case-insensitive substring match on code, description or supplier,
            // with a missing supplier treated as empty. For example, "cab" matches the code
            // "CAB-01".
            var s = searchText.Trim().ToLowerInvariant();
            if (!m.Codigo.ToLowerInvariant().Contains(s) &&
                !m.Descripcion.ToLowerInvariant().Contains(s) &&
                !(m.Proveedor ?? "").ToLowerInvariant().Contains(s))
                return false;
        }

        return true;
    }

    public void ActualizarPrecioEnSesion(PrecioListaMaterialVm item)
    {
        // The steps run in order: save the row with the project's UF value, push the material
        // prices into cubicación, mark both scopes dirty, then refresh the counts, because the
        // row's SinPrecio state may have changed.
        item.Guardar(priceBankStore, session.ProjectInfo.ValorUfClp);
        session.SyncCubicacionPricesFromMateriales();
        session.MarkDirty(ProjectDirtyScope.Materiales, ProjectDirtyScope.Cubicacion);
        RefreshKpis();
    }

    /// <summary>
    /// Familias que se pueden elegir al crear o editar un material: las personalizadas del proyecto
    /// y las categorías del banco de precios, combinadas sin las familias ocultas.
    /// </summary>
    public IReadOnlyList<string> FamiliasDisponibles => ElectricalFamilyCatalog.CombinarFamiliasConOcultas(
        session.ProjectInfo.FamiliasOcultas,
        session.ProjectInfo.FamiliasPersonalizadas,
        allBankEntries.Select(e => e.Categoria));

    // FA vigente del proyecto. La M.O. por % se deriva con Material × % × FA.
    public decimal IndiceMoFa => MaterialMoResolver.IndiceFa(session.ProjectInfo);

    /// <summary>
    /// This holds the FA text as typed. RefrescarFa and AplicarFa replace it with the value
    /// formatted as N2 in the current culture.
    /// </summary>
    private string indiceMoFaTexto = "";
    /// <summary>
    /// Escribir un FA válido lo aplica al proyecto: recalcula las filas cuyo MO se deriva del FA.
    /// Un texto inválido o negativo solo refresca la explicación del FA.
    /// </summary>
    public string IndiceMoFaTexto
    {
        get => indiceMoFaTexto;
        set
        {
            // Null is stored as "". If the text has not changed, nothing happens, so entering the
            // same text again does not reapply the FA.
            if (!SetProperty(ref indiceMoFaTexto, value ?? "")) return;
            // Only negative or unparsable values are rejected. A zero is applied like any other
            // valid FA.
            if (!TryParseFa(value, out var nuevoFa) || nuevoFa < 0m)
            {
                // Aunque el FA escrito no sea válido todavía, la explicación depende del proyecto
                // y debe refrescarse.
                NotificarExplicacionFa();
                return;
            }
            AplicarFa(nuevoFa);
        }
    }

    public RelayCommand CalcularFaCommand { get; }

    private string faDerivadoTexto = "";
    /// <summary>FA derivado del plan de M.O. (dotación + sueldos): indicador de solo lectura.</summary>
    public string FaDerivadoTexto => faDerivadoTexto;
    /// <summary>Solo hay algo que mostrar cuando el texto del FA derivado no está vacío.</summary>
    public bool FaDerivadoVisible => !string.IsNullOrEmpty(faDerivadoTexto);

    /// <summary>FA todavía en 0: se muestra el aviso "FA sin calibrar".</summary>
    public bool FaSinCalibrar => IndiceMoFa <= 0m;

    /// <summary>
    /// Explica qué representa el FA y en qué estado está para este proyecto: si ya está calibrado,
    /// si se puede calcular desde el plan de mano de obra, o qué falta completar.
    /// </summary>
    public string ExplicacionFa
    {
        get
        {
            if (IndiceMoFa > 0m)
                return $"FA {IndiceMoFa:N2} calibrado: la M.O. de este material se calcula sola con Material × % × FA.";

            // The service runs on every read of this property, because the explanation depends on
            // the current project data.
            var resultado = FactorAjusteMoService.CalcularParaProyecto(session.Data, session.ProjectInfo);
            if (resultado.PuedeCalcular)
                return "El FA está en 0 porque este proyecto todavía no se ha calibrado: la M.O. se calcula por ahora como " +
                       $"Material × % (factor 1). Le corresponde {resultado.Fa!.Value:N2} según su plan de mano de obra: " +
                       "pulsa «Calcular FA» para aplicarlo.";

            if (resultado.TienePlanMo)
                return "El FA está en 0 porque ningún material del itemizado usa M.O. por % (Precio × % × FA), " +
                       "así que no hay con qué calibrarlo: fija el FA a mano o guarda el material sin fórmula.";

            return "El FA está en 0 porque el proyecto aún no tiene plan de mano de obra (dotación y sueldos). " +
                   "Mientras tanto la M.O. se calcula como Material × % (factor neutro) y se recalcula sola al " +
                   "mover el FA desde Costos: complétalo en el módulo Mano de obra, o escribe el FA a mano aquí.";
        }
    }

    /// <summary>
    /// Vuelve a leer el FA vigente y el FA derivado del proyecto y notifica todas las propiedades
    /// que dependen de ellos.
    /// </summary>
    public void RefrescarFa()
    {
        // The FA is formatted in the current culture, which is the same culture TryParseFa tries
        // first, so the displayed text parses back to the same value.
        indiceMoFaTexto = IndiceMoFa.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        faDerivadoTexto = CalcularFaDerivadoTexto();
        OnPropertyChanged(nameof(IndiceMoFa));
        OnPropertyChanged(nameof(IndiceMoFaTexto));
        OnPropertyChanged(nameof(FaDerivadoTexto));
        OnPropertyChanged(nameof(FaDerivadoVisible));
        NotificarExplicacionFa();
    }

    /// <summary>
    /// FaSinCalibrar and ExplicacionFa are both derived from the current FA and the project, so
    /// they are always notified together.
    /// </summary>
    private void NotificarExplicacionFa()
    {
        OnPropertyChanged(nameof(FaSinCalibrar));
        OnPropertyChanged(nameof(ExplicacionFa));
    }

    private string CalcularFaDerivadoTexto()
    {
        var resultado = FactorAjusteMoService.CalcularParaProyecto(session.Data, session.ProjectInfo);
        if (!resultado.PuedeCalcular) return "";

        var calculado = resultado.Fa!.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        var vigente = IndiceMoFa;
        // A tolerance of 0.0005 treats values that look the same at N2 as equal. For example, a
        // current FA of 1.2500 and a derived FA of 1.2503 give the "calibrado" message.
        return Math.Abs(vigente - resultado.Fa.Value) < 0.0005m
            ? $"FA calibrado con la M.O. real del proyecto ({calculado})."
            : $"FA automático del proyecto: {calculado} (vigente {vigente.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)}). Pulsa Calcular FA para aplicarlo.";
    }

    // Recalcula las filas cuyo MO se deriva del FA, actualiza su MoClp en la lista y refresca el estado del FA.
    private void AplicarFa(decimal fa)
    {
        // The session applies the FA and returns the materials it changed. Each change is matched
        // to a list row by code, ignoring case, and changes with no matching row are skipped.
        var aplicado = session.AplicarIndiceMoFa(fa, priceBankStore);
        foreach (var cambio in aplicado.Materiales)
        {
            var item = allItems.FirstOrDefault(i => string.Equals(i.Codigo, cambio.Codigo, StringComparison.OrdinalIgnoreCase));
            if (item is not null) item.MoClp = cambio.NuevoClp;
        }

        // The text comes from the index the session reports rather than from the caller's value.
        // It is written to the field so the setter does not run AplicarFa again.
        indiceMoFaTexto = aplicado.IndiceMoFa.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        faDerivadoTexto = CalcularFaDerivadoTexto();
        OnPropertyChanged(nameof(IndiceMoFa));
        OnPropertyChanged(nameof(IndiceMoFaTexto));
        OnPropertyChanged(nameof(FaDerivadoTexto));
        OnPropertyChanged(nameof(FaDerivadoVisible));
        NotificarExplicacionFa();
        RefreshKpis();
    }

    // Calcula el FA a partir del plan de mano de obra del proyecto. Si no se puede derivar,
    // muestra el motivo en el indicador del FA derivado.
    private void CalcularFa()
    {
        // When the FA cannot be derived, the reason replaces the derived-FA indicator, and
        // IndiceMoFaTexto stays as it is.
        var resultado = FactorAjusteMoService.CalcularParaProyecto(session.Data, session.ProjectInfo);
        if (!resultado.PuedeCalcular)
        {
            faDerivadoTexto = resultado.TienePlanMo
                ? "Ningún material del itemizado usa M.O. por % (Precio × % × FA): el FA no cambia la mano de obra."
                : "Sin plan de mano de obra: carga dotación y sueldos en el módulo Mano de obra para poder derivar el FA.";
            OnPropertyChanged(nameof(FaDerivadoTexto));
            OnPropertyChanged(nameof(FaDerivadoVisible));
            return;
        }

        // The value goes through the IndiceMoFaTexto setter, so it is parsed and applied like
        // typed text. If it formats to the current text, SetProperty returns false and nothing is
        // applied.
        IndiceMoFaTexto = resultado.Fa!.Value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Parsea el FA escrito, primero con la cultura actual y luego con la invariante.
    /// </summary>
    private static bool TryParseFa(string texto, out decimal fa)
    {
        fa = 0m;
        if (string.IsNullOrWhiteSpace(texto)) return false;

        // Spaces are removed before parsing, so "1 , 5" becomes "1,5".
        var limpio = texto.Trim().Replace(" ", "");
        // The first attempt uses the current culture with thousands separators disallowed. The
        // fallback turns commas into dots and parses with the invariant culture. In a culture that
        // uses ',' for decimals and '.' for groups, "1,25" succeeds on the first attempt, while
        // "1.25" fails it and the fallback reads it as 1.25.
        return decimal.TryParse(limpio, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out fa)
               || decimal.TryParse(limpio.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out fa);
    }

    public string SugerirCodigo(string familia, string descripcion)
    {
        // Existing codes are gathered from the bank snapshot, the session materials and the list
        // rows, and may contain repeats. All of them go to the generator so it can avoid them.
        var existentes = allBankEntries.Select(e => e.Codigo)
            .Concat(session.Materiales.Select(m => m.Codigo))
            .Concat(allItems.Select(i => i.Codigo));
        return MaterialCodeGenerator.Siguiente(familia, descripcion, existentes);
    }

    // MO por % = Material × % × FA — lógica en MaterialMoResolver.
    public decimal CalcularMoPorcentaje(decimal matClp, decimal porcentajeMaterial)
        => MaterialMoResolver.MoClpPorPorcentaje(matClp, porcentajeMaterial, IndiceMoFa);

    public PriceBankEntry? LookupByCodigo(string codigo)
    {
        // The bank store is searched first, then the session materials. A material match is copied
        // into a new PriceBankEntry, so callers always get the same shape.
        var banco = priceBankStore.GetByCodigo(codigo.Trim());
        if (banco is not null) return banco;

        var mat = session.Materiales.FirstOrDefault(m => CodeHelper.Match(m.Codigo, codigo));
        if (mat is null) return null;

        return new PriceBankEntry
        {
            Codigo = mat.Codigo,
            Descripcion = mat.Descripcion,
            Unidad = mat.Unidad,
            Categoria = mat.Categoria,
            MatClp = mat.MatClp,
            MoClp = mat.MoClp,
            Proveedor = mat.Proveedor,
            FechaPrecio = mat.FechaPrecio
        };
    }

    public (decimal MatClp, decimal MoClp)? LookupPricesByDescripcion(string descripcion)
    {
        var buscada = descripcion.Trim();

        // Descriptions must match exactly once trimmed, ignoring case. The store is queried
        // directly rather than through the snapshot, and a bank match wins over a project
        // material.
        var banco = priceBankStore.GetAll().FirstOrDefault(e => string.Equals(e.Descripcion, buscada, StringComparison.OrdinalIgnoreCase));
        if (banco is not null) return (banco.MatClp, banco.MoClp);

        var mat = session.Materiales.FirstOrDefault(m => string.Equals(m.Descripcion, buscada, StringComparison.OrdinalIgnoreCase));
        if (mat is not null) return (mat.MatClp, mat.MoClp);

        return null;
    }

    public bool AgregarMaterial(string codigo, string descripcion, string unidad, string categoria,
        decimal matClp, decimal moClp, string proveedor, DateTime fechaPrecio,
        string moFormulaTipo = "", decimal moPorcentajeMaterial = 2.5m)
    {
        // The duplicate check looks at the bank store and at the session materials. A blank code
        // never counts as a duplicate.
        if (ExisteCodigo(codigo))
        {
            WpfDialogService.Info("Código duplicado", $"Ya existe un material con el código '{codigo}' en la lista de precios.");
            return false;
        }

        var valorUf = session.ProjectInfo.ValorUfClp;
        // Porcentaje applies only when the percentage is positive. With Factor, the moClp argument
        // is taken as the base, stored in MoFactorBase, and the final MO comes from MoClpPorFactor
        // with the current FA.
        var usaPorcentaje = string.Equals(moFormulaTipo, "Porcentaje", StringComparison.OrdinalIgnoreCase)
                            && moPorcentajeMaterial > 0m;
        var usaFactor = string.Equals(moFormulaTipo, "Factor", StringComparison.OrdinalIgnoreCase);
        var faVigente = MaterialMoResolver.IndiceFa(session.ProjectInfo);
        var moClpFinal = usaPorcentaje ? MaterialMoResolver.MoClpPorPorcentaje(matClp, moPorcentajeMaterial, faVigente)
                       : usaFactor ? MaterialMoResolver.MoClpPorFactor(moClp, faVigente)
                       : moClp;

        var material = new MaterialRow
        {
            Codigo = codigo,
            Descripcion = descripcion,
            Unidad = string.IsNullOrWhiteSpace(unidad) ? "un" : unidad,
            Categoria = categoria ?? "",
            MatClp = matClp,
            MoClp = moClpFinal,
            // Factor propio tecleado solo con fórmula Factor; en otro caso queda 0.
            MoFactorBase = usaFactor ? moClp : 0m,
            MoFormulaTipo = usaPorcentaje ? "Porcentaje" : usaFactor ? "Factor" : (moFormulaTipo ?? ""),
            MoPorcentajeMaterial = moPorcentajeMaterial,
            Proveedor = proveedor ?? "",
            FechaPrecio = fechaPrecio == default ? DateTime.Today : fechaPrecio,
            OrigenPrecio = "Lista de precios",
            UltimaActualizacionPrecio = AppClock.Now
        };
        // UF values are computed from the project's UF value before the material joins the
        // session.
        material.RecalcularUf(valorUf);
        session.Materiales.Add(material);
        session.MarkDirty(ProjectDirtyScope.Materiales);

        // Si la categoría no existe en el catálogo estándar ni en el banco de precios, queda registrada
        // como familia personalizada del proyecto. La comparación usa la clave canónica de la familia.
        if (!string.IsNullOrWhiteSpace(categoria))
        {
            // Categories are compared by canonical key, so spelling variants of a standard or bank
            // category are not treated as new families.
            var claveCat = ElectricalFamilyCatalog.ClaveCanonica(categoria);
            var yaEsEstandar = ElectricalFamilyCatalog.FamiliasEstandar.Any(e =>
                string.Equals(ElectricalFamilyCatalog.ClaveCanonica(e), claveCat, StringComparison.OrdinalIgnoreCase));
            var yaEnBanco = allBankEntries.Any(b =>
                string.Equals(ElectricalFamilyCatalog.ClaveCanonica(b.Categoria), claveCat, StringComparison.OrdinalIgnoreCase));
            if (!yaEsEstandar && !yaEnBanco)
            {
                session.ProjectInfo.FamiliasPersonalizadas ??= new List<string>();
                // No agregar una ya existente bajo otra escritura.
                if (!session.ProjectInfo.FamiliasPersonalizadas.Any(p =>
                        string.Equals(ElectricalFamilyCatalog.ClaveCanonica(p), claveCat, StringComparison.OrdinalIgnoreCase)))
                {
                    // The family is stored trimmed, and ProjectInfo is marked dirty only when
                    // something was actually added.
                    session.ProjectInfo.FamiliasPersonalizadas.Add(categoria.Trim());
                    session.MarkDirty(ProjectDirtyScope.ProjectInfo);
                }
            }
        }

        // The new row goes to the end of the list. FamiliasDisponibles is notified because a
        // custom family may have been added, and the view is refreshed so the active filter and
        // search apply to the new row.
        allItems.Add(new PrecioListaMaterialVm(material, session));
        OnPropertyChanged(nameof(FamiliasDisponibles));
        RefreshKpis();
        filteredView?.Refresh();
        return true;
    }

    private bool ExisteCodigo(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return false;
        return priceBankStore.GetByCodigo(codigo.Trim()) is not null
               || session.Materiales.Any(m => CodeHelper.Match(m.Codigo, codigo));
    }

    /// <summary>
    /// Counts the cubicación lines whose code matches according to CodeHelper.Match. A blank code
    /// returns 0.
    /// </summary>
    public int ContarUsosEnCubicacion(string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo)) return 0;
        return session.Cubicacion.Count(c => CodeHelper.Match(c.Codigo, codigo));
    }

    public void EliminarMaterial(PrecioListaMaterialVm vm, bool deleteFromGlobalBank = false)
    {
        // The bank entry is deleted only when the caller asks for it and the row is not
        // project-only. The first matching project material is removed in every case.
        if (deleteFromGlobalBank && !vm.EsSoloProyecto)
            priceBankStore.Delete(vm.Codigo);

        var material = session.Materiales.FirstOrDefault(x => CodeHelper.Match(x.Codigo, vm.Codigo));
        if (material is not null)
        {
            session.Materiales.Remove(material);
            session.MarkDirty(ProjectDirtyScope.Materiales);
        }

        allItems.Remove(vm);
        RefreshKpis();
        filteredView?.Refresh();
    }

    /// <summary>
    /// The counts and the FilteredCount are notified, then the chips are rebuilt, because their
    /// numbers are copied at build time.
    /// </summary>
    private void RefreshKpis()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(ConPrecioCount));
        OnPropertyChanged(nameof(SinPrecioCount));
        OnPropertyChanged(nameof(FilteredCount));
        RefreshFilterChips();
    }

    /// <summary>
    /// The chips are cleared and rebuilt from scratch each time. Their names must stay identical to
    /// the values of activeFilter that FilterPredicate checks.
    /// </summary>
    private void RefreshFilterChips()
    {
        Filters.Clear();
        Filters.Add(new FilterChipVm { Nombre = "Todos", Count = TotalCount, IsActive = activeFilter == "Todos" });
        Filters.Add(new FilterChipVm { Nombre = "Con precio", Count = ConPrecioCount, IsActive = activeFilter == "Con precio" });
        Filters.Add(new FilterChipVm { Nombre = "Sin precio", Count = SinPrecioCount, IsActive = activeFilter == "Sin precio" });
    }
}
