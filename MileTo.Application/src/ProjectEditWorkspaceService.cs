
/*
 * Keeps an editable copy of the session's project header, commercial settings, offer PDF texts and
 * per-family markups, and writes it back to the session. Load builds the copy from
 * session.ProjectInfo on its first call and caches it. Callers edit the returned clone, check it
 * with Validate and commit it with Apply. Apply validates again, normalizes text, updates the
 * exchange-rate history and markups, then caches the applied values and marks the session dirty.
 * Discard drops the cache, so the next Load reads the project again.
 */
namespace MileTo;

public sealed class ProjectEditWorkspaceService : IProjectEditWorkspaceService
{
    private readonly BudgetProjectSession session;
    /// <summary>
    /// Cached snapshot shared by Load, Apply and Discard; null means the next Load rebuilds it from
    /// the project. While it is set, Load ignores changes that other code makes to
    /// session.ProjectInfo.
    /// </summary>
    private ProjectEditSnapshot? workingCopy;

    public ProjectEditWorkspaceService(BudgetProjectSession session)
    {
        this.session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public bool HasWorkingCopy => workingCopy != null;

    public ProjectEditSnapshot Load()
    {
        // The first call builds the cache; later calls return whatever was last loaded or applied.
        // The caller receives the result of Clone(), not the cached instance.
        workingCopy ??= FromProject(session.ProjectInfo);
        return workingCopy.Clone();
    }

    public IReadOnlyList<string> Validate(ProjectEditSnapshot snapshot)
    {
        // Collects every problem instead of stopping at the first; an empty list means the
        // snapshot can be applied. Text fields use the same fallback text and maximum length that
        // Apply passes to NormalizeText, e.g. up to 120 for Nombre and 200 for Ubicacion.
        var errors = new List<string>();
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.Nombre, "Nombre del proyecto", "Proyecto sin nombre", 120, true, true));
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.Cliente, "Cliente", "Cliente sin nombre", 120, true, false));
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.Ubicacion, "Ubicación", "Sin ubicación", 200, false, false));
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.TipoProyecto, "Tipo de proyecto", "Edificio habitacional", 80, false, false));
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.UsuarioNombre, "Responsable", Environment.UserName, 80, false, false));
        ValidateField(errors, ProjectTextValidator.ValidateText(snapshot.UsuarioRol, "Rol", "Usuario", 40, false, false));

        // Rates and area reject only negatives, so zero passes. Percentages below are checked
        // inclusively against 0..100, e.g. 100 passes and 100.01 fails.
        if (snapshot.ValorUfClp < 0m) errors.Add("Valor UF (CLP): no puede ser negativo.");
        if (snapshot.TipoCambioUsdClp < 0m) errors.Add("Tipo de cambio USD: no puede ser negativo.");
        if (snapshot.TipoCambioEurClp < 0m) errors.Add("Tipo de cambio EUR: no puede ser negativo.");
        if (snapshot.GastosGeneralesPct < 0m || snapshot.GastosGeneralesPct > 100m) errors.Add("Gastos generales %: debe estar entre 0 y 100.");
        if (snapshot.UtilidadPct < 0m || snapshot.UtilidadPct > 100m) errors.Add("Utilidad %: debe estar entre 0 y 100.");
        if (snapshot.RiesgoPct < 0m || snapshot.RiesgoPct > 100m) errors.Add("Riesgo %: debe estar entre 0 y 100.");
        if (snapshot.DescuentoPct < 0m || snapshot.DescuentoPct > 100m) errors.Add("Descuento %: debe estar entre 0 y 100.");
        if (snapshot.IvaPct < 0m || snapshot.IvaPct > 100m) errors.Add("IVA %: debe estar entre 0 y 100.");
        if (snapshot.MetrosCuadrados < 0m) errors.Add("Metros cuadrados: no puede ser negativo.");
        // ValidityDays must be 1..365 inclusive; 0 or 366 add an error.
        if (snapshot.ValidityDays is < 1 or > 365) errors.Add("Validez de oferta (días): debe estar entre 1 y 365.");

        // These labels are the same family names Apply passes to the session's markup methods;
        // here they appear only in the messages.
        ValidateMarkup(errors, snapshot.MarkupConductores, "Conductores");
        ValidateMarkup(errors, snapshot.MarkupCanalizacion, "Canalización");
        ValidateMarkup(errors, snapshot.MarkupTableros, "Tableros");
        ValidateMarkup(errors, snapshot.MarkupProtecciones, "Protecciones");
        ValidateMarkup(errors, snapshot.MarkupIluminacion, "Iluminación");
        ValidateMarkup(errors, snapshot.MarkupEquipos, "Equipos");
        ValidateMarkup(errors, snapshot.MarkupEnchufes, "Enchufes y tomacorrientes");
        ValidateMarkup(errors, snapshot.MarkupPuestaTierra, "Puesta a tierra");
        ValidateMarkup(errors, snapshot.MarkupAccesorios, "Accesorios");

        return errors;
    }

    private static void ValidateMarkup(List<string> errors, decimal value, string name)
    {
        // Markups are multiplying factors in the inclusive range 1.00..5.00: 1.50 passes, while
        // 0.95 or 5.01 add an error naming the family.
        if (value < 1.0m || value > 5.0m)
            errors.Add($"Markup {name}: debe ser un factor entre 1.00 y 5.00 (ej: 1.50).");
    }

    public void Apply(ProjectEditSnapshot snapshot)
    {
        // Writability is checked before validation, so a read-only session fails even for a valid
        // snapshot. Validation runs before any field is written, so a rejected snapshot leaves the
        // project untouched, and the exception message holds all errors, one per line.
        session.EnsureWritable("aplicar cambios al proyecto");
        var errors = Validate(snapshot);
        if (errors.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));

        var project = session.ProjectInfo;
        // Uses the same fallbacks and lengths as Validate.
        project.Nombre = ProjectTextValidator.NormalizeText(snapshot.Nombre, "Proyecto sin nombre", 120);
        project.Cliente = ProjectTextValidator.NormalizeText(snapshot.Cliente, "Cliente sin nombre", 120);
        project.Ubicacion = ProjectTextValidator.NormalizeText(snapshot.Ubicacion, "Sin ubicación", 200);
        project.TipoProyecto = ProjectTextValidator.NormalizeText(snapshot.TipoProyecto, "Edificio habitacional", 80);
        project.UsuarioNombre = ProjectTextValidator.NormalizeText(snapshot.UsuarioNombre, Environment.UserName, 80);
        project.UsuarioRol = ProjectTextValidator.NormalizeText(snapshot.UsuarioRol, "Usuario", 40);
        // A blank currency becomes "CLP"; otherwise it is trimmed and upper-cased, e.g. " usd "
        // becomes "USD". The status is only trimmed.
        project.MonedaPresupuesto = string.IsNullOrWhiteSpace(snapshot.MonedaPresupuesto) ? "CLP" : snapshot.MonedaPresupuesto.Trim().ToUpperInvariant();
        project.EstadoPresupuesto = string.IsNullOrWhiteSpace(snapshot.EstadoPresupuesto) ? "Borrador" : snapshot.EstadoPresupuesto.Trim();
        project.ValorUfClp = snapshot.ValorUfClp;
        project.TipoCambioUsdClp = snapshot.TipoCambioUsdClp;
        project.TipoCambioEurClp = snapshot.TipoCambioEurClp;
        // With a UF of zero, the rate history and cubicacion rows are left alone, though the three
        // rates above are still stored.
        if (project.ValorUfClp > 0)
        {
            project.HistorialTasas ??= new List<TasaCambioHistorialRow>();
            // A history row is added only if no active row already holds the same UF, USD and EUR
            // values, so re-applying unchanged rates adds nothing.
            bool tasasCambiaron = !project.HistorialTasas.Any(h => h.Activa && h.UfClp == project.ValorUfClp && h.UsdClp == project.TipoCambioUsdClp && h.EurClp == project.TipoCambioEurClp);
            if (tasasCambiaron)
            {
                // Every earlier row is deactivated before the new one is added, leaving the new
                // row as the only active one.
                foreach (var h in project.HistorialTasas) h.Activa = false;
                project.HistorialTasas.Add(new TasaCambioHistorialRow
                {
                    Fecha = AppClock.Now,
                    UfClp  = project.ValorUfClp,
                    UsdClp = project.TipoCambioUsdClp,
                    EurClp = project.TipoCambioEurClp,
                    Activa = true
                });
                project.FechaTipoCambio = AppClock.Now;
            }
            // Runs on every Apply with a positive UF, even when the rates did not change.
            foreach (var row in session.Cubicacion)
                row.RecalcularUf(project.ValorUfClp);
        }
        project.GastosGeneralesPct = snapshot.GastosGeneralesPct;
        project.UtilidadPct = snapshot.UtilidadPct;
        project.RiesgoPct = snapshot.RiesgoPct;
        project.DescuentoPct = snapshot.DescuentoPct;
        project.IvaPct = snapshot.IvaPct;
        project.CommercialModel = snapshot.CommercialModel;
        project.CommercialProfile = snapshot.CommercialProfile;
        project.AllowPartidaCommercialOverrides = snapshot.AllowPartidaCommercialOverrides;
        // A blank costing mode falls back to the same default that FromProject uses.
        project.ApuCostingMode = string.IsNullOrWhiteSpace(snapshot.ApuCostingMode) ? "CubicacionMasApuComplementarios" : snapshot.ApuCostingMode;
        project.MetrosCuadrados = snapshot.MetrosCuadrados;
        project.FechaModificacion = AppClock.Now;
        // Offer settings are created here when missing, so the assignments below never hit null.
        // Null texts are stored as empty strings.
        project.OfertaPdf ??= new OfferPdfSettings();
        project.OfertaPdf.ScopeText = snapshot.ScopeText ?? "";
        project.OfertaPdf.ExclusionsText = snapshot.ExclusionsText ?? "";
        project.OfertaPdf.CommercialConditionsText = snapshot.CommercialConditionsText ?? "";
        project.OfertaPdf.ValidityDays = snapshot.ValidityDays;
        project.OfertaPdf.OcultarGgYUtilidadEnResumen = snapshot.OcultarGgYUtilidadEnResumen;
        // The flag is kept both on the offer settings and on the project; FromProject reads it
        // back from OfertaPdf.
        project.OcultarGgYUtilidadEnResumen = snapshot.OcultarGgYUtilidadEnResumen;

        // Only changed markups are pushed to the session; unchanged families skip SetFamilyMarkup.
        AplicarMarkupSiCambio(session, "Conductores", snapshot.MarkupConductores);
        AplicarMarkupSiCambio(session, "Canalización", snapshot.MarkupCanalizacion);
        AplicarMarkupSiCambio(session, "Tableros", snapshot.MarkupTableros);
        AplicarMarkupSiCambio(session, "Protecciones", snapshot.MarkupProtecciones);
        AplicarMarkupSiCambio(session, "Iluminación", snapshot.MarkupIluminacion);
        AplicarMarkupSiCambio(session, "Equipos", snapshot.MarkupEquipos);
        AplicarMarkupSiCambio(session, "Enchufes y tomacorrientes", snapshot.MarkupEnchufes);
        AplicarMarkupSiCambio(session, "Puesta a tierra", snapshot.MarkupPuestaTierra);
        AplicarMarkupSiCambio(session, "Accesorios", snapshot.MarkupAccesorios);

        // Caches the applied values, so the next Load returns them instead of rebuilding from the
        // project.
        workingCopy = snapshot.Clone();
        session.MarkDirty(ProjectDirtyScope.ProjectInfo);
    }

    private static void AplicarMarkupSiCambio(BudgetProjectSession session, string familia, decimal valor)
    {
        // Decimal equality ignores scale, so 1.5 and 1.50 count as unchanged and nothing is
        // written.
        var actual = session.GetFamilyMarkup(familia);
        if (actual != valor)
            session.SetFamilyMarkup(familia, valor, true);
    }

    public void Discard()
    {
        // Only the cache is dropped; nothing that Apply wrote to the session is undone.
        workingCopy = null;
    }

    private static void ValidateField(List<string> errors, ProjectTextValidationResult result)
    {
        // Only failed results contribute; their errors are appended in the order given.
        if (!result.IsValid)
            errors.AddRange(result.Errors);
    }

    private ProjectEditSnapshot FromProject(ProjectInfoRow project)
    {
        // Assigns empty offer settings on the session's project when missing, so even a Load can
        // modify ProjectInfo.
        project.OfertaPdf ??= new OfferPdfSettings();
        return new ProjectEditSnapshot
        {
            Nombre = project.Nombre,
            Cliente = project.Cliente,
            Ubicacion = project.Ubicacion,
            TipoProyecto = project.TipoProyecto,
            UsuarioNombre = project.UsuarioNombre,
            UsuarioRol = project.UsuarioRol,
            MonedaPresupuesto = project.MonedaPresupuesto,
            EstadoPresupuesto = project.EstadoPresupuesto,
            ValorUfClp = project.ValorUfClp,
            TipoCambioUsdClp = project.TipoCambioUsdClp,
            TipoCambioEurClp = project.TipoCambioEurClp,
            GastosGeneralesPct = project.GastosGeneralesPct,
            UtilidadPct = project.UtilidadPct,
            RiesgoPct = project.RiesgoPct,
            DescuentoPct = project.DescuentoPct,
            IvaPct = project.IvaPct,
            CommercialModel = project.CommercialModel,
            CommercialProfile = project.CommercialProfile,
            AllowPartidaCommercialOverrides = project.AllowPartidaCommercialOverrides,
            ApuCostingMode = string.IsNullOrWhiteSpace(project.ApuCostingMode) ? "CubicacionMasApuComplementarios" : project.ApuCostingMode,
            MetrosCuadrados = project.MetrosCuadrados,
            ScopeText = project.OfertaPdf.ScopeText,
            ExclusionsText = project.OfertaPdf.ExclusionsText,
            CommercialConditionsText = project.OfertaPdf.CommercialConditionsText,
            ValidityDays = project.OfertaPdf.ValidityDays,
            OcultarGgYUtilidadEnResumen = project.OfertaPdf.OcultarGgYUtilidadEnResumen,
            MarkupConductores   = session.GetFamilyMarkup("Conductores"),
            MarkupCanalizacion  = session.GetFamilyMarkup("Canalización"),
            MarkupTableros      = session.GetFamilyMarkup("Tableros"),
            MarkupProtecciones  = session.GetFamilyMarkup("Protecciones"),
            MarkupIluminacion   = session.GetFamilyMarkup("Iluminación"),
            MarkupEquipos       = session.GetFamilyMarkup("Equipos"),
            MarkupEnchufes      = session.GetFamilyMarkup("Enchufes y tomacorrientes"),
            MarkupPuestaTierra  = session.GetFamilyMarkup("Puesta a tierra"),
            MarkupAccesorios    = session.GetFamilyMarkup("Accesorios"),
        };
    }
}
