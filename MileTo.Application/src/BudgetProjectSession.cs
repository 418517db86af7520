/*
 * Holds the open budget project in memory and is the single point through which the rest of the
 * program reads and changes it. The project data, a dirty tracker and an access gate are combined
 * here. Writing methods first ask the gate whether writing is allowed, then change the data, then
 * mark one or more named scopes dirty, and finally raise a general Changed event followed by an
 * event for that scope. Loading a snapshot or creating a project replaces the whole data object
 * and resets the tracker. CreateSnapshot returns a deep copy for saving, and MarkSaved clears the
 * dirty state afterwards. Before data is exposed, integrity passes fill in blank defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace MileTo
{
    /// <summary>
    /// One instance per open project. Each mutation also raises StateVersion, so observers can
    /// compare versions to detect any change without subscribing to events.
    /// </summary>
    public sealed class BudgetProjectSession
    {
        /// <summary>
        /// This returns the live object, not a copy. NewProject and ApplySnapshot swap the object
        /// out, so anything a caller cached from Data before those calls still points at the old
        /// project.
        /// </summary>
        public ProjectFileData Data => data;
        public bool IsReadOnly => accessGate.IsReadOnly;
        public string ReadOnlyReason => accessGate.ReadOnlyReason;
        /// <summary>
        /// Only NewProject and ApplySnapshot assign this field. Every list-returning property below
        /// reads through it at call time.
        /// </summary>
        private ProjectFileData data = new ProjectFileData();
        public string CurrentProjectPath { get; set; } = "";
        /// <summary>
        /// The gate holds two separate read-only sources, a file lock and a user role, set through
        /// SetLockReadOnly and SetRoleReadOnly.
        /// </summary>
        private readonly ProjectAccessGate accessGate = new ProjectAccessGate();
        private readonly ProjectDirtyTracker dirtyTracker = new();

        /// <summary>
        /// Changed fires for every published change and for MarkSaved. The scope-specific events
        /// fire after it, chosen by the change kind that the scope maps to in PublishChanged.
        /// </summary>
        public event EventHandler<ProjectSessionChangedEventArgs>? Changed;
        public event EventHandler<ProjectSessionChangedEventArgs>? ProjectChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? ItemizadoChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? MaterialsChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? CubicacionChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? ApuChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? VersionsChanged;
        public event EventHandler<ProjectSessionChangedEventArgs>? Saved;
        public event EventHandler<ProjectSessionChangedEventArgs>? Saving;

        // --- Convenience properties that delegate to embedded ProjectInfo ---

        public string CurrentProjectName
        {
            // Every read goes through ProjectInfo, which first runs the integrity pass. A blank
            // stored name is therefore replaced by the default before it is returned.
            get => ProjectInfo.Nombre;
            // Blank or whitespace input never reaches storage; it is stored as the placeholder
            // name instead.
            set => ProjectInfo.Nombre = string.IsNullOrWhiteSpace(value) ? "Proyecto sin nombre" : value;
        }

        public string CurrentClientName
        {
            get => ProjectInfo.Cliente;
            set => ProjectInfo.Cliente = string.IsNullOrWhiteSpace(value) ? "Cliente sin nombre" : value;
        }

        public string CurrentLocation
        {
            get => ProjectInfo.Ubicacion;
            set => ProjectInfo.Ubicacion = string.IsNullOrWhiteSpace(value) ? "Sin ubicación" : value;
        }

        public string CurrentUserName
        {
            get => ProjectInfo.UsuarioNombre;
            // An empty user name falls back to the operating-system login name, not to a fixed
            // placeholder.
            set => ProjectInfo.UsuarioNombre = string.IsNullOrWhiteSpace(value) ? Environment.UserName : value;
        }

        public string CurrentUserRole
        {
            get => ProjectInfo.UsuarioRol;
            set => ProjectInfo.UsuarioRol = string.IsNullOrWhiteSpace(value) ? "Usuario" : value;
        }

        public string CurrentBudgetStatus
        {
            get => ProjectInfo.EstadoPresupuesto;
            set => ProjectInfo.EstadoPresupuesto = string.IsNullOrWhiteSpace(value) ? "Borrador" : value;
        }

        public DateTime ProjectModifiedAt
        {
            get => ProjectInfo.FechaModificacion;
            // A default(DateTime) value is taken to mean "not set" and is replaced by the current
            // time from AppClock.
            set => ProjectInfo.FechaModificacion = value == default ? AppClock.Now : value;
        }

        public DateTime ProjectCreatedAt
        {
            get => ProjectInfo.FechaCreacion;
            set => ProjectInfo.FechaCreacion = value == default ? AppClock.Now : value;
        }

        /// <summary>Fecha de aplicación de los indicadores UF/USD consultados.</summary>
        public DateTime FechaTipoCambio
        {
            get => ProjectInfo.FechaTipoCambio;
            set => ProjectInfo.FechaTipoCambio = value;
        }

        public decimal ValorUfClp
        {
            get => ProjectInfo.ValorUfClp;
            set => ProjectInfo.ValorUfClp = value;
        }

        public string ProjectCurrency
        {
            get => ProjectInfo.MonedaPresupuesto;
            set => ProjectInfo.MonedaPresupuesto = string.IsNullOrWhiteSpace(value) ? "CLP" : value;
        }

        public decimal TipoCambioUsdClp
        {
            get => ProjectInfo.TipoCambioUsdClp;
            set => ProjectInfo.TipoCambioUsdClp = value;
        }

        public bool AutoActualizarIndicadores
        {
            get => ProjectInfo.AutoActualizarIndicadores;
            set => ProjectInfo.AutoActualizarIndicadores = value;
        }

        public decimal MetrosCuadrados
        {
            get => ProjectInfo.MetrosCuadrados;
            set => ProjectInfo.MetrosCuadrados = value;
        }

        public decimal GastosGeneralesPct
        {
            get => ProjectInfo.GastosGeneralesPct;
            set => ProjectInfo.GastosGeneralesPct = value;
        }

        public decimal UtilidadPct
        {
            get => ProjectInfo.UtilidadPct;
            set => ProjectInfo.UtilidadPct = value;
        }

        public decimal HerramientasPct
        {
            get => ProjectInfo.HerramientasPct;
            set => ProjectInfo.HerramientasPct = value;
        }

        public decimal MermasPct
        {
            get => ProjectInfo.MermasPct;
            set => ProjectInfo.MermasPct = value;
        }

        public decimal RiesgoPct
        {
            get => ProjectInfo.RiesgoPct;
            set => ProjectInfo.RiesgoPct = value;
        }

        public decimal DescuentoPct
        {
            get => ProjectInfo.DescuentoPct;
            set => ProjectInfo.DescuentoPct = value;
        }

        public decimal IvaPct
        {
            get => ProjectInfo.IvaPct;
            set => ProjectInfo.IvaPct = value;
        }

        public bool IncluirIvaEnTotal
        {
            get => ProjectInfo.IncluirIvaEnTotal;
            set => ProjectInfo.IncluirIvaEnTotal = value;
        }

        public BudgetApuMode ApuCostingMode
        {
            // The mode is stored as text. Parsing happens on every read, so a value hand-edited in
            // the file is interpreted by BudgetSettings.ParseApuMode.
            get => BudgetSettings.ParseApuMode(ProjectInfo.ApuCostingMode);
            set => ProjectInfo.ApuCostingMode = value.ToString();
        }

        public OfferPdfSettings OfferPdfSettings
        {
            get
            {
                var project = ProjectInfo;
                // The getter creates and stores the PDF settings the first time they are read, so
                // it never returns null. Assigning null through the setter also gives fresh
                // settings.
                return project.OfertaPdf ??= new OfferPdfSettings();
            }
            set => ProjectInfo.OfertaPdf = value ?? new OfferPdfSettings();
        }

        public bool IsDirty
        {
            get => dirtyTracker.IsDirty;
            // Setting true raises only the tracker flag. Setting false goes through MarkSaved,
            // which clears the dirty state.
            private set
            {
                if (value) dirtyTracker.MarkDirtyFlag();
                else dirtyTracker.MarkSaved();
            }
        }

        /// <summary>
        /// Raised once per MarkDirty call, no matter how many scopes it names. Also raised by
        /// MarkSaved, SetSQLiteSavedAt, NewProject and ApplySnapshot.
        /// </summary>
        public int StateVersion { get; private set; }

        public string? PendingItemizadoSelectionId { get; set; }
        public ItemizadoPendingAction PendingItemizadoAction { get; set; }
        public TakeoffNavigationContext? PendingTakeoffNavigation { get; set; }
        public string? PendingMaterialSelectionCode { get; set; }
        public string? PendingBuscadorTab { get; set; }

        // ── Cola de partidas pendientes por cubicar ───────────
        private List<string>? pendingTakeoffQueue;

        /// <summary>Cantidad de IDs pendientes por cubicar.</summary>
        public int PendingTakeoffQueueCount => pendingTakeoffQueue?.Count ?? 0;

        /// <summary>
        /// The caller's list object itself is stored, not a copy, and TryDequeueNextTakeoff later
        /// removes entries from it. A null or empty list clears the queue.
        /// </summary>
        public void SetPendingTakeoffQueue(List<string>? queue)
        {
            pendingTakeoffQueue = queue is { Count: > 0 } ? queue : null;
        }

        /// <summary>Retira y devuelve el próximo candidato de la cola.</summary>
        public string? TryDequeueNextTakeoff()
        {
            // Example: the queue ["a","b"] returns "a" and leaves ["b"]. The next call returns "b"
            // and drops the list. A third call returns null.
            if (pendingTakeoffQueue is null || pendingTakeoffQueue.Count == 0)
            {
                pendingTakeoffQueue = null;
                return null;
            }

            var id = pendingTakeoffQueue[0];
            pendingTakeoffQueue.RemoveAt(0);
            if (pendingTakeoffQueue.Count == 0) pendingTakeoffQueue = null;
            return id;
        }

        public int GetScopeVersion(string scope)
        {
            // The scope is normalized the same way as when it was touched, so different spellings
            // of the same scope read the same counter.
            var normalized = NormalizeScope(scope);
            return dirtyTracker.GetScopeVersion(normalized);
        }

        public IReadOnlyCollection<string> GetDirtyScopes() => dirtyTracker.GetDirtyScopes();

        public bool HasDirtyScope(string scope)
        {
            var normalized = NormalizeScope(scope);
            return dirtyTracker.HasDirtyScope(normalized);
        }

        public void ClearDirtyScopes(IEnumerable<string>? scopes = null)
        {
            // Null means clear every scope. It is passed to the tracker as null instead of being
            // normalized.
            if (scopes is null)
            {
                dirtyTracker.ClearDirtyScopes(null);
                return;
            }

            dirtyTracker.ClearDirtyScopes(scopes.Select(NormalizeScope));
        }

        // --- Ergonomic properties that delegate to Data ---

        public ProjectInfoRow ProjectInfo
        {
            get
            {
                // This getter also repairs. It creates a missing ProjectInfoRow and re-applies
                // defaults on every access, so a plain read can change stored fields.
                data.Proyecto ??= new ProjectInfoRow();
                EnsureProjectInfoIntegrity(data.Proyecto);
                return data.Proyecto;
            }
        }

        public List<ItemizadoRow> Itemizado => Data.Itemizado;
        public List<MaterialRow> Materiales => Data.Materiales;
        public List<CubicacionRow> Cubicacion => Data.Cubicacion;
        public List<TemplateRow> Plantillas => Data.Plantillas;
        public List<BudgetVersionRow> Versiones => Data.Versiones;
        public List<ApuRow> Apus => Data.Apus;
        public List<ChangeOrderRow> OrdenesCambio => Data.OrdenesCambio;
        public Dictionary<string, string[]> QtyHeadersByItem => Data.QtyHeadersByItem;
        public List<ZonaProyecto> ZonasProyecto => Data.Zonas;
        public List<MeasurementLineRow> Mediciones => Data.Mediciones;
        public List<HojaCubicacionItem> HojaCubicacion => Data.HojaCubicacion;
        public List<SolicitudItemRow> Solicitudes => Data.Solicitudes;
        public List<EstadoPagoMesRow> EstadoPagoMeses
        {
            // The schedule, its configuration and the building types are created on first read
            // when the loaded file lacks them.
            get => Data.EstadoPagoMeses ??= new();
        }
        public EstadoPagoConfig EstadoPagoConfig
        {
            get => Data.EstadoPagoConfig ??= MileTo.EstadoPagoConfig.Default();
        }
        public TipologiasEdificioData Tipologias
        {
            get => Data.Tipologias ??= TipologiasEdificioData.Default();
        }
        public List<BudgetStatusHistoryRow> BudgetStatusHistory => ProjectInfo.HistorialEstados;
        public List<CubicacionCellCommentRow> CubicacionCellComments => ProjectInfo.CubicacionCellComments;
        public List<TechnicalValidationRuleRow> TechnicalValidationRules => ProjectInfo.TechnicalValidationRules;
        public List<RealCostRow> RealCosts => ProjectInfo.RealCosts;
        public List<PartidaWorkflowRow> PartidaWorkflow => ProjectInfo.PartidaWorkflow;
        public List<PartidaChangeTimelineRow> PartidaTimeline => ProjectInfo.PartidaTimeline;
        public List<ProactiveAlertRuleRow> ProactiveAlertRules => ProjectInfo.ProactiveAlertRules;
        public List<ConjuntoElectricoRow> ConjuntosElectricos => Data.ConjuntosElectricos;
        /// <summary>Recursos de cubicación; asegura la integridad de los datos antes de exponerlos.</summary>
        public List<CubicacionRecursoRow> CubicacionRecursos
        {
            get
            {
                // Unlike the plain list properties, these three run the full integrity pass,
                // including the composition service, on every read. Avoid calling them inside
                // tight loops.
                EnsureIntegrity(data);
                return Data.CubicacionRecursos;
            }
        }

        public List<CubicacionZonaCantidadRow> CubicacionZonaCantidades
        {
            get
            {
                EnsureIntegrity(data);
                return Data.CubicacionZonaCantidades;
            }
        }

        public List<CubicacionValorizacionRow> CubicacionValorizaciones
        {
            get
            {
                EnsureIntegrity(data);
                return Data.CubicacionValorizaciones;
            }
        }

        public List<PartidaApuVinculoRow> PartidaApuVinculos => Data.PartidaApuVinculos;
        public List<CuadroCargaSCRow> CubicacionSC => Data.CubicacionSC;
        public CubicacionScConfig CubicacionScConfig
        {
            get => Data.CubicacionScConfig ??= MileTo.CubicacionScConfig.Default();
            set => Data.CubicacionScConfig = value ?? MileTo.CubicacionScConfig.Default();
        }
        public List<AntecedenteTecnicoRow> AntecedentesTecnicos => ProjectInfo.AntecedentesTecnicos;
        public LaborDaySettingsRow LaborDaySettings => ProjectInfo.LaborDaySettings;
        public Dictionary<string, decimal> ProjectVariables => ProjectInfo.Variables;
        public DateTime LastSQLiteSavedAt => ProjectInfo.LastSQLiteSavedAt;
        public void SetSQLiteSavedAt(DateTime savedAt)
        {
            // Stamps when the project was last saved to SQLite. It touches the "saved" scope
            // without setting the dirty flag and raises no events.
            EnsureWritable("actualizar el estado de guardado");
            ProjectInfo.LastSQLiteSavedAt = savedAt == default ? AppClock.Now : savedAt;
            StateVersion++;
            TouchScope("saved", markDirty: false);
        }
        public string ActiveVersionId
        {
            // Null is never stored or returned; both directions use an empty string in its place.
            get => Data.ActiveVersionId ?? "";
            set => Data.ActiveVersionId = value ?? "";
        }

        public void MarkDirty()
        {
            MarkDirty(ProjectDirtyScope.ProjectInfo);
        }

        public void MarkDirty(params ProjectDirtyScope[] scopes)
        {
            // With no scopes given, this forwards to the string overload with the project_info
            // key. That way an empty call still publishes a change.
            if (scopes is null || scopes.Length == 0)
            {
                MarkDirty(ProjectDirtyScope.ProjectInfo.Key);
                return;
            }

            MarkDirty(scopes.Select(s => s.Key).ToArray());
        }

        /// <param name="scopes">
        /// Alcances afectados; si no se indica ninguno se usa <c>project_info</c>.
        /// </param>
        public void MarkDirty(params string[] scopes)
        {
            // The write check runs before anything is changed, so a refused call leaves the flag,
            // StateVersion and scope counters untouched.
            EnsureWritable("marcar cambios");
            dirtyTracker.MarkDirtyFlag();
            StateVersion++;
            if (scopes is null || scopes.Length == 0)
            {
                TouchScope(ProjectDirtyScope.ProjectInfo.Key);
                PublishChanged(ProjectDirtyScope.ProjectInfo.Key, "Cambio de proyecto");
                return;
            }

            // Blank scope names are skipped. If every scope given is blank, the project is still
            // flagged dirty and StateVersion still rises, but no event is raised.
            foreach (var scope in scopes.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var normalized = TouchScope(scope);
                // The normalized scope key doubles as the reason text that listeners receive.
                PublishChanged(normalized, normalized);
            }
        }

        public void NotifyChanged(string scope, string reason = "")
        {
            // A blank scope becomes project_info. Everything else goes through MarkDirty,
            // including its write check and its events.
            MarkDirty(string.IsNullOrWhiteSpace(scope) ? "project_info" : scope);
        }

        public void NotifySaving()
        {
            // Announces that a save is about to happen. It has no write check, does not raise
            // StateVersion, and raises only Saving, not Changed.
            TouchScope("saving", markDirty: false);
            var info = new ProjectSessionChangedEventArgs(ProjectSessionChangeKind.Saving, "saving", "Proyecto por persistir", IsDirty);
            Saving?.Invoke(this, info);
        }

        public void MarkSaved()
        {
            // There is no write check here, so a read-only session can still be marked saved. The
            // dirty state is cleared before the event arguments are built, so they report IsDirty
            // as it is after the reset.
            dirtyTracker.MarkSaved();
            StateVersion++;
            TouchScope("saved", markDirty: false);
            var info = new ProjectSessionChangedEventArgs(ProjectSessionChangeKind.Saved, "saved", "Proyecto guardado", IsDirty);
            // Saved is raised before Changed, so save-specific handlers run before general ones.
            Saved?.Invoke(this, info);
            Changed?.Invoke(this, info);
        }

        public void ClearCubicacionCompositionLayers()
        {
            // Missing lists are created before clearing so the Clear calls cannot hit null.
            // Nothing is marked dirty or published here; callers must do that with MarkDirty.
            data.CubicacionRecursos ??= new List<CubicacionRecursoRow>();
            data.CubicacionZonaCantidades ??= new List<CubicacionZonaCantidadRow>();
            data.CubicacionValorizaciones ??= new List<CubicacionValorizacionRow>();
            data.PartidaApuVinculos ??= new List<PartidaApuVinculoRow>();
            data.CubicacionRecursos.Clear();
            data.CubicacionZonaCantidades.Clear();
            data.CubicacionValorizaciones.Clear();
            data.PartidaApuVinculos.Clear();
        }

        public void RemoveCubicacionRows(IReadOnlyCollection<string> rowIds)
        {
            EnsureWritable("eliminar recursos de cubicación");
            new CubicacionMutationService().RemoveRowsByIds(data, rowIds);
        }

        public void RemoveCubicacionForItemIds(IReadOnlyCollection<string> itemIds)
        {
            EnsureWritable("eliminar cubicación de partidas");
            new CubicacionMutationService().RemoveForItemIds(data, itemIds);
        }

        public void RemoveApusForItemIds(IReadOnlyCollection<string> removedItemIds)
        {
            // A null or empty id set returns before any list is touched.
            if (removedItemIds is null || removedItemIds.Count == 0)
            {
                return;
            }

            data.Apus ??= new List<ApuRow>();
            // Every APU and every link is tested against every removed id using the hierarchy
            // rule. The cost grows with the row count times the id count.
            data.Apus.RemoveAll(apu => removedItemIds.Any(id => ItemizadoHierarchyRules.MatchesRemovedId(apu.ItemId, id)));
            data.PartidaApuVinculos ??= new List<PartidaApuVinculoRow>();
            data.PartidaApuVinculos.RemoveAll(v => removedItemIds.Any(id => ItemizadoHierarchyRules.MatchesRemovedId(v.ItemId, id)));
        }

        public void ClearAllApus()
        {
            data.Apus ??= new List<ApuRow>();
            data.Apus.Clear();
        }

        public void NewProject(string userName, string userRole = "Usuario", decimal? defaultGastosGeneralesPct = null, decimal? defaultUtilidadPct = null, decimal? defaultMermasPct = null, decimal? defaultHerramientasPct = null, string? defaultMoneda = null, decimal? defaultRiesgoPct = null, decimal? defaultDescuentoPct = null, decimal? defaultIvaPct = null)
        {
            // The new ProjectFileData replaces the old one wholesale. Lists handed out earlier
            // stay attached to the old project.
            EnsureWritable("crear un nuevo proyecto");
            data = new ProjectFileData
            {
                Proyecto = new ProjectInfoRow
                {
                    Nombre = "Proyecto sin nombre",
                    Cliente = "Cliente sin nombre",
                    Ubicacion = "Sin ubicación",
                    UsuarioNombre = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName,
                    UsuarioRol = string.IsNullOrWhiteSpace(userRole) ? "Usuario" : userRole,
                    FechaCreacion = AppClock.Now,
                    FechaModificacion = AppClock.Now,
                    MonedaPresupuesto = string.IsNullOrWhiteSpace(defaultMoneda) ? "CLP" : defaultMoneda.Trim().ToUpperInvariant(),
                    EstadoPresupuesto = "Borrador",
                    MarkupMethod = "SobreCosto",
                    ValorAgregadoEquiposPct = 3m,
                    PoliticaCostosExcel = true,
                    GastosGeneralesPct = defaultGastosGeneralesPct is >= 0 ? defaultGastosGeneralesPct.Value : 14m,
                    UtilidadPct = defaultUtilidadPct is >= 0 ? defaultUtilidadPct.Value : 18m,
                    MermasPct = defaultMermasPct is >= 0 ? defaultMermasPct.Value : 0m,
                    HerramientasPct = defaultHerramientasPct is >= 0 ? defaultHerramientasPct.Value : 0m,
                    FerreteriaActiva = true,
                    FerreteriaPct = 5m,
                    RiesgoPct = defaultRiesgoPct is >= 0 ? defaultRiesgoPct.Value : 0m,
                    DescuentoPct = defaultDescuentoPct is >= 0 ? defaultDescuentoPct.Value : 0m,
                    IvaPct = defaultIvaPct is >= 0 ? defaultIvaPct.Value : 19m,
                    AutoActualizarIndicadores = true,
                    MarkupFactorPorDefecto = 1.00m,
                    UsarFactoresPresentacionFamilia = true,
                    OfertaPdf = new OfferPdfSettings(),
                }
            };
            // The path is cleared so the new project is not saved over the previously open file.
            CurrentProjectPath = "";
            // Versions and the dirty flag are reset first, so the "reset" touch below starts from
            // clean counters and leaves the project not dirty.
            dirtyTracker.ResetVersionsAndDirty();
            StateVersion++;
            TouchScope("reset", false);
            EnsureIntegrity(data);
            // Takeoff factors are synced after the integrity pass. This uses the internal variant,
            // which marks nothing dirty.
            SyncCubicacionGgUtFactorsFromVariablesInternal();
            PublishChanged("reset", "Nuevo proyecto");
        }

        public void ApplyCommercialMargins(decimal gastosGeneralesPct, decimal utilidadPct, decimal? mermasPct = null, decimal? herramientasPct = null, decimal? riesgoPct = null, decimal? descuentoPct = null, decimal? ivaPct = null)
        {
            EnsureWritable("actualizar márgenes comerciales");
            // This writes to data.Proyecto directly, so the defaulting in the ProjectInfo getter
            // does not run here. General expenses and profit are floored at zero: -5 becomes 0.
            data.Proyecto.GastosGeneralesPct = Math.Max(0, gastosGeneralesPct);
            data.Proyecto.UtilidadPct = Math.Max(0, utilidadPct);
            // A null or negative optional value leaves that percentage unchanged. It is not
            // clamped.
            if (mermasPct.HasValue && mermasPct.Value >= 0) data.Proyecto.MermasPct = mermasPct.Value;
            if (herramientasPct.HasValue && herramientasPct.Value >= 0) data.Proyecto.HerramientasPct = herramientasPct.Value;
            if (riesgoPct.HasValue && riesgoPct.Value >= 0) data.Proyecto.RiesgoPct = riesgoPct.Value;
            if (descuentoPct.HasValue && descuentoPct.Value >= 0) data.Proyecto.DescuentoPct = descuentoPct.Value;
            if (ivaPct.HasValue && ivaPct.Value >= 0) data.Proyecto.IvaPct = ivaPct.Value;
            // Marking dirty publishes a project_info change. The "margins" publish that follows is
            // a second Changed event for the same call.
            MarkDirty(ProjectDirtyScope.ProjectInfo);
            SyncCubicacionGgUtFactorsFromVariablesInternal();
            PublishChanged("margins", "Actualización de márgenes comerciales");
        }

        public bool ApplyMissingFinancialDefaults(
            UserPreferences preferences,
            decimal? currentUfClp,
            decimal? currentUsdClp,
            DateTime? ratesAsOf,
            bool recordAvailableRates = false)
        {
            EnsureWritable("completar los parámetros financieros");
            ArgumentNullException.ThrowIfNull(preferences);

            var project = ProjectInfo;
            var changed = false;
            var ratesChanged = false;
            // Each percentage is filled only when it is exactly zero and the preference is
            // positive. Example: general expenses 0 with preference 14 becomes 14, while a profit
            // already at 18 stays 18.
            if (project.GastosGeneralesPct == 0m && preferences.DefaultGastosGeneralesPct > 0m)
            {
                project.GastosGeneralesPct = preferences.DefaultGastosGeneralesPct;
                changed = true;
            }
            if (project.UtilidadPct == 0m && preferences.DefaultUtilidadPct > 0m)
            {
                project.UtilidadPct = preferences.DefaultUtilidadPct;
                changed = true;
            }
            if (project.MermasPct == 0m && preferences.DefaultMermasPct > 0m)
            {
                project.MermasPct = preferences.DefaultMermasPct;
                changed = true;
            }
            if (project.HerramientasPct == 0m && preferences.DefaultHerramientasPct > 0m)
            {
                project.HerramientasPct = preferences.DefaultHerramientasPct;
                changed = true;
            }
            if (project.IvaPct == 0m && preferences.DefaultIvaPct > 0m)
            {
                project.IvaPct = preferences.DefaultIvaPct;
                changed = true;
            }
            if (project.RiesgoPct == 0m && preferences.DefaultRiesgoPct > 0m)
            {
                project.RiesgoPct = preferences.DefaultRiesgoPct;
                changed = true;
            }
            if (project.DescuentoPct == 0m && preferences.DefaultDescuentoPct > 0m)
            {
                project.DescuentoPct = preferences.DefaultDescuentoPct;
                changed = true;
            }
            // A stored rate is overwritten only when it is zero or negative and the supplied rate
            // is positive.
            if (project.ValorUfClp <= 0m && currentUfClp is > 0m)
            {
                project.ValorUfClp = currentUfClp.Value;
                ratesChanged = true;
            }
            if (project.TipoCambioUsdClp <= 0m && currentUsdClp is > 0m)
            {
                project.TipoCambioUsdClp = currentUsdClp.Value;
                ratesChanged = true;
            }
            // The && binds tighter than ||. A history entry is therefore added when a rate was
            // filled, or when recording was requested and at least one stored rate is positive.
            if (ratesChanged || recordAvailableRates && (project.ValorUfClp > 0m || project.TipoCambioUsdClp > 0m))
            {
                project.HistorialTasas ??= [];
                // A missing ratesAsOf, or one equal to DateTime.MinValue, falls back to the
                // project creation date.
                var appliedAt = ratesAsOf is { } value && value != DateTime.MinValue ? value : project.FechaCreacion;
                project.FechaTipoCambio = appliedAt;
                // Older entries are deactivated so that only the entry appended below is active.
                foreach (var item in project.HistorialTasas) item.Activa = false;
                project.HistorialTasas.Add(new TasaCambioHistorialRow
                {
                    Fecha = appliedAt,
                    UfClp = project.ValorUfClp,
                    UsdClp = project.TipoCambioUsdClp,
                    EurClp = project.TipoCambioEurClp,
                    Activa = true,
                    Nota = recordAvailableRates
                        ? "Indicadores al crear el proyecto"
                        : "Indicadores vigentes completados automáticamente",
                });
                changed = true;
            }
            // The project is marked dirty only if something changed. The return value lets callers
            // tell whether anything was filled in.
            if (changed)
            {
                MarkDirty(ProjectDirtyScope.ProjectInfo);
            }

            return changed;
        }

        public void InitializeProjectParameters(string name, string client, string location, string currency, ClosingPolicySelection closingPolicy, IEnumerable<ItemizadoRow>? templateRows = null)
        {
            EnsureWritable("inicializar parámetros del proyecto");
            // These raw values are written through ProjectInfo. Each later access runs the
            // integrity pass, so a blank name becomes the placeholder at once, but the currency is
            // not upper-cased as it is in NewProject.
            ProjectInfo.Nombre = name;
            ProjectInfo.Cliente = client;
            ProjectInfo.Ubicacion = location;
            ProjectInfo.MonedaPresupuesto = currency;
            Data.ClosingPolicy = closingPolicy;
            MarkDirty(ProjectDirtyScope.ClosingPolicy);

            // Null template rows keep the current itemization. A non-null sequence replaces it
            // entirely, even when the sequence is empty.
            if (templateRows != null)
            {
                Data.Itemizado.Clear();
                Data.Itemizado.AddRange(templateRows);
                MarkDirty(ProjectDirtyScope.Itemizado);
            }

            // A single call can raise up to three Changed events: closing policy, itemization,
            // then project_info.
            PublishChanged("project_info", "Inicialización de proyecto");
        }

        public void ApplySnapshot(ProjectFileData? snapshot, string? projectPath = null, bool markDirty = false)
        {
            // There is no write check, so a project can be loaded while the session is read-only.
            // A null snapshot becomes an empty project.
            data = snapshot ?? new ProjectFileData();
            EnsureIntegrity(data);
            // A null path keeps the current path. An empty string clears it.
            if (projectPath != null)
            {
                CurrentProjectPath = projectPath;
            }
            dirtyTracker.ResetVersionsAndDirty();
            if (markDirty)
            {
                dirtyTracker.MarkDirtyFlag();
            }

            StateVersion++;
            SyncCubicacionGgUtFactorsFromVariablesInternal();
            // A clean load touches and publishes "saved". A dirty load touches project_info and
            // flags it dirty.
            TouchScope(markDirty ? "project_info" : "saved", markDirty);
            PublishChanged(markDirty ? "project_info" : "saved", markDirty ? "Snapshot aplicado con cambios" : "Snapshot aplicado");
        }

        public decimal GetFamilyMarkup(string familyName)
        {
            // The family is first redirected through FamiliasPrecioAsignadas. The lookup key is
            // built from the family it resolves to.
            string key = FamilyPresentationDefaults.FollowAssignment(
                ProjectInfo.FamiliasPrecioAsignadas, familyName);
            string envKey = "MarkupFactor_" + key;
            // A stored variable wins. Otherwise the default comes from FamilyPresentationDefaults,
            // based on the project-wide markup factor.
            if (ProjectInfo.Variables.TryGetValue(envKey, out decimal f))
            {
                return f;
            }

            return FamilyPresentationDefaults.DefaultMarkup(key, ProjectInfo.MarkupFactorPorDefecto);
        }

        public void SetFamilyMarkup(string familyName, decimal value, bool syncTakeoff = true)
        {
            EnsureWritable("modificar markup de familia");
            // The setter keys on the normalized family name, while the getter keys on
            // FollowAssignment's result.
            string key = NormalizeFamilyName(familyName);
            string envKey = "MarkupFactor_" + key;
            ProjectInfo.Variables[envKey] = value;
            MarkDirty(ProjectDirtyScope.ProjectInfo);
            if (syncTakeoff)
            {
                SyncCubicacionGgUtFactorsFromVariables();
            }
        }

        public decimal GetFamilyDiscountPct(string familyName)
        {
            string key = FamilyPresentationDefaults.FollowAssignment(
                ProjectInfo.FamiliasPrecioAsignadas, familyName);
            string envKey = "MarkupDiscount_" + key;
            // A stored value is clamped by MarkupPolicy.ClampPct when read. A family with no entry
            // has no discount.
            return ProjectInfo.Variables.TryGetValue(envKey, out decimal pct)
                ? MarkupPolicy.ClampPct(pct)
                : 0m;
        }

        public void SetFamilyDiscountPct(string familyName, decimal pct, bool syncTakeoff = true)
        {
            EnsureWritable("modificar descuento de familia");
            string key = NormalizeFamilyName(familyName);
            string envKey = "MarkupDiscount_" + key;
            pct = MarkupPolicy.ClampPct(pct);
            // After clamping, a zero or negative discount deletes the variable, so the getter
            // falls back to 0 instead of reading a stored zero.
            if (pct <= 0m)
            {
                ProjectInfo.Variables.Remove(envKey);
            }
            else
            {
                ProjectInfo.Variables[envKey] = pct;
            }

            MarkDirty(ProjectDirtyScope.ProjectInfo);
            if (syncTakeoff)
            {
                SyncCubicacionGgUtFactorsFromVariables();
            }
        }

        /// <summary>
        /// Factor de presentación a partir del markup y el descuento de la familia.
        /// </summary>
        public static decimal ComputePresentationFactor(decimal markup, decimal discountPct)
        {
            return ExcelCostosBridge.PresentationFactor(markup, discountPct);
        }

        public decimal GetFamilyPresentationFactor(string familyName)
        {
            // The factor combines the family's resolved markup with its discount. Both lookups
            // follow family assignments.
            return ComputePresentationFactor(
                GetFamilyMarkup(familyName),
                GetFamilyDiscountPct(familyName));
        }

        public void SyncCubicacionGgUtFactorsFromVariables()
        {
            // The public variant checks writability and marks the takeoff scope dirty. The
            // internal variant only recalculates.
            EnsureWritable("sincronizar markups de cubicación");
            SyncCubicacionGgUtFactorsFromVariablesInternal();
            MarkDirty(ProjectDirtyScope.Cubicacion);
        }

        private void SyncCubicacionGgUtFactorsFromVariablesInternal()
        {
            // Either flag turns family factors on. With both off, each row gets a neutral factor
            // of 1.0.
            bool useFamilyFactors = ProjectInfo.UsarFactoresPresentacionFamilia
                || ProjectInfo.PoliticaCostosExcel;
            foreach (var c in data.Cubicacion)
            {
                c.GgUtFactor = useFamilyFactors
                    ? GetFamilyPresentationFactor(c.Categoria)
                    : 1.0m;
                // Each row is recalculated against the project's UF value right after its factor
                // is set.
                c.RecalcularUf(data.Proyecto.ValorUfClp);
            }
        }

        private static string NormalizeFamilyName(string name)
        {
            return FamilyPresentationDefaults.Normalize(name);
        }

        public void SetLockReadOnly(bool isReadOnly, string? reason = null)
        {
            // Changing access raises an event for listeners but does not mark the project dirty.
            accessGate.SetLockReadOnly(isReadOnly, reason);
            PublishChanged("lock_access", isReadOnly ? "Lock de solo lectura activado" : "Lock liberado");
        }

        public void SetRoleReadOnly(bool isReadOnly, string? reason = null)
        {
            accessGate.SetRoleReadOnly(isReadOnly, reason);
            PublishChanged("role_access", isReadOnly ? "Restricción por rol activada" : "Restricción por rol liberada");
        }

        /// <summary>
        /// Every mutating method in this class calls this first, with a description of the
        /// operation for the gate to use.
        /// </summary>
        public void EnsureWritable(string operation)
        {
            accessGate.EnsureWritable(operation);
        }

        public ProjectFileData CreateSnapshot()
        {
            EnsureIntegrity(data);
            // The modification date is stamped on the live data before copying. This changes the
            // open project without marking it dirty.
            data.Proyecto.FechaModificacion = AppClock.Now;
            // A JSON round trip through the source-generated context gives a deep copy. Later
            // edits to the session do not reach the returned snapshot.
            var json = JsonSerializer.SerializeToUtf8Bytes(data, ProjectFileDataJsonContext.Default.ProjectFileData);
            var clone = JsonSerializer.Deserialize<ProjectFileData>(json, ProjectFileDataJsonContext.Default.ProjectFileData) ?? new ProjectFileData();
            EnsureIntegrity(clone);
            return clone;
        }

        public void SyncCubicacionRowComposition(CubicacionRow row)
        {
            EnsureWritable("editar cubicación");
            var composition = new CubicacionCompositionService();
            composition.SyncNormalizedFromLegacyRow(data, row);
        }

        /// <summary>
        /// Actualiza precios unitarios en cubicación desde materiales y valoriza filas.
        /// </summary>
        public int SyncCubicacionPricesFromMateriales()
        {
            EnsureWritable("sincronizar precios de cubicación");
            var service = new CubicacionService();
            return service.SyncPricesFromCatalog(Cubicacion, Materiales, ProjectInfo.ValorUfClp, CubicacionValorizaciones, ProjectInfo);
        }

        /// <summary>
        /// Aplica el índice FA de mano de obra al proyecto, recalibra los materiales afectados,
        /// sincroniza el banco de precios indicado y actualiza los precios de la cubicación.
        /// </summary>
        /// <param name="indiceMoFa">Nuevo factor FA; si es negativo no se aplica ningún cambio.</param>
        /// <param name="bancoPrecios">Banco de precios donde sincronizar los materiales recalibrados; opcional.</param>
        public IndiceMoFaAplicado AplicarIndiceMoFa(decimal indiceMoFa, IPriceBankStore? bancoPrecios = null)
        {
            EnsureWritable("calibrar el índice de mano de obra");
            // The previous index is read before it is overwritten because recalibration needs both
            // the old and the new value.
            decimal anterior = MaterialMoResolver.IndiceFa(ProjectInfo);
            if (indiceMoFa < 0m)
                return new IndiceMoFaAplicado(anterior, anterior, Array.Empty<MaterialMoRecalibrado>(), 0);

            ProjectInfo.IndiceMoFa = indiceMoFa;
            var recalibrados = MaterialMoRecalibrationService.Recalibrar(Materiales, ProjectInfo, anterior);
            // The project_info scope is always marked dirty. The materials and takeoff scopes are
            // marked only when their step actually changed rows.
            MarkDirty(ProjectDirtyScope.ProjectInfo);
            if (recalibrados.Count > 0)
            {
                MaterialMoRecalibrationService.SincronizarBanco(recalibrados, bancoPrecios, ProjectInfo.ValorUfClp);
                MarkDirty(ProjectDirtyScope.Materiales);
            }

            int pricesUpdated = SyncCubicacionPricesFromMateriales();
            if (pricesUpdated > 0) MarkDirty(ProjectDirtyScope.Cubicacion);
            return new IndiceMoFaAplicado(anterior, indiceMoFa, recalibrados, pricesUpdated);
        }

        public bool ApplyCubicacionMedicionesForPartida(string itemId)
        {
            EnsureWritable("editar mediciones de cubicación");
            var composition = new CubicacionCompositionService();
            return composition.ApplyMedicionesToPartida(data, itemId, data.Mediciones);
        }

        private string TouchScope(string scope, bool markDirty = true)
        {
            var normalized = NormalizeScope(scope);
            // Returns the normalized key so callers can reuse it in the event they publish.
            return dirtyTracker.Touch(normalized, markDirty);
        }

        private void PublishChanged(string scope, string reason)
        {
            var normalized = NormalizeScope(scope);
            var kind = MapKind(normalized);
            // IsDirty is captured once, so every handler of this publish sees the same value.
            var info = new ProjectSessionChangedEventArgs(kind, normalized, reason, IsDirty);

            // Changed always fires first. Kinds that have no case below, such as saved, raise only
            // Changed.
            Changed?.Invoke(this, info);
            switch (kind)
            {
                case ProjectSessionChangeKind.ProjectInfo:
                // A reset is announced through ProjectChanged, the same as a project info change.
                case ProjectSessionChangeKind.Reset:
                    ProjectChanged?.Invoke(this, info);
                    break;
                case ProjectSessionChangeKind.Itemizado:
                    ItemizadoChanged?.Invoke(this, info);
                    break;
                case ProjectSessionChangeKind.Materiales:
                    MaterialsChanged?.Invoke(this, info);
                    break;
                case ProjectSessionChangeKind.Cubicacion:
                case ProjectSessionChangeKind.QtyHeaders:
                case ProjectSessionChangeKind.Zonas:
                    CubicacionChanged?.Invoke(this, info);
                    break;
                case ProjectSessionChangeKind.Apu:
                    ApuChanged?.Invoke(this, info);
                    break;
                case ProjectSessionChangeKind.Versiones:
                    VersionsChanged?.Invoke(this, info);
                    break;
                default:
                    break;
            }
        }

        private static string NormalizeScope(string scope)
        {
            // Every scope string is turned into its canonical key by ProjectDirtyScope.Parse, so
            // the tracker and listeners see one spelling per scope.
            return ProjectDirtyScope.Parse(scope).Key;
        }

        private static ProjectSessionChangeKind MapKind(string scope)
        {
            return ProjectDirtyScope.Parse(scope).ChangeKind;
        }

        // --- Integrity ---

        private static void EnsureIntegrity(ProjectFileData value)
        {
            // The steps run in this order: the snapshot-level repair, then project info defaults,
            // then the takeoff composition layers.
            ProjectSnapshotIntegrity.Ensure(value);
            EnsureProjectInfoIntegrity(value.Proyecto);
            new CubicacionCompositionService().EnsureProject(value);
        }

        private static void EnsureProjectInfoIntegrity(ProjectInfoRow project)
        {
            project.Nombre = string.IsNullOrWhiteSpace(project.Nombre) ? "Proyecto sin nombre" : project.Nombre;
            project.Cliente = string.IsNullOrWhiteSpace(project.Cliente) ? "Cliente sin nombre" : project.Cliente;
            project.Ubicacion = string.IsNullOrWhiteSpace(project.Ubicacion) ? "Sin ubicación" : project.Ubicacion;
            project.UsuarioNombre = string.IsNullOrWhiteSpace(project.UsuarioNombre) ? Environment.UserName : project.UsuarioNombre;
            project.UsuarioRol = string.IsNullOrWhiteSpace(project.UsuarioRol) ? "Usuario" : project.UsuarioRol;
            project.MonedaPresupuesto = string.IsNullOrWhiteSpace(project.MonedaPresupuesto) ? "CLP" : project.MonedaPresupuesto;
            project.EstadoPresupuesto = string.IsNullOrWhiteSpace(project.EstadoPresupuesto) ? "Borrador" : project.EstadoPresupuesto;
            project.FechaCreacion = project.FechaCreacion == default ? AppClock.Now : project.FechaCreacion;
            project.FechaModificacion = project.FechaModificacion == default ? AppClock.Now : project.FechaModificacion;
            // Only general expenses, profit and VAT are floored at zero here. The other
            // percentages keep any negative value.
            project.GastosGeneralesPct = project.GastosGeneralesPct < 0 ? 0 : project.GastosGeneralesPct;
            project.UtilidadPct = project.UtilidadPct < 0 ? 0 : project.UtilidadPct;
            project.IvaPct = project.IvaPct < 0 ? 0 : project.IvaPct;
            project.HistorialEstados ??= [];
            // When this creates the variables dictionary, key comparison ignores case, so
            // "MarkupFactor_x" and "markupfactor_X" are the same key.
            project.Variables ??= new(StringComparer.OrdinalIgnoreCase);
            project.OfertaPdf ??= new OfferPdfSettings();
            project.CubicacionCellComments ??= new List<CubicacionCellCommentRow>();
            project.TechnicalValidationRules ??= new List<TechnicalValidationRuleRow>();
            project.RealCosts ??= new List<RealCostRow>();
            project.PartidaWorkflow ??= new List<PartidaWorkflowRow>();
            project.PartidaTimeline ??= new List<PartidaChangeTimelineRow>();
            project.AuditLog ??= new List<ProjectAuditEntryRow>();
            project.ProactiveAlertRules ??= new List<ProactiveAlertRuleRow>();
            project.LaborDaySettings ??= new LaborDaySettingsRow();
            project.TipoProyecto = string.IsNullOrWhiteSpace(project.TipoProyecto) ? "Edificio habitacional" : project.TipoProyecto;
            // A negative threshold resets to the default of 150 or 180 days, while zero is kept.
            project.PriceExpiryWarningDays = project.PriceExpiryWarningDays < 0 ? 150 : project.PriceExpiryWarningDays;
            project.PriceExpiryCriticalDays = project.PriceExpiryCriticalDays < 0 ? 180 : project.PriceExpiryCriticalDays;
        }
    }
}
