/*
 * View models that wrap cubicación row objects for data binding. MedicionLineVm writes every edit
 * straight through to its MeasurementLineRow. When the length or sign changes, it raises Parcial
 * and calls ParcialChanged so a parent can recompute totals. PartidaListItemVm presents an
 * itemizado row in the partida list. Code, description, exclusion and reason are copied into
 * fields at construction, while Unidad, Cantidad and CantidadFormula write to the row, and each
 * setter raises change notices for the derived flags, badge and tooltip.
 */
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion
{
    /// <summary>
    /// Una línea de medición de una partida. Notifica al padre (via ParcialChanged)
    /// cuando cambian Longitud o el signo, para recalcular totales.
    /// </summary>
    public sealed class MedicionLineVm : ViewModelBase
    {
        public MeasurementLineRow Source { get; }
        /// <summary>
        /// A single callback slot set by the owner; it is invoked after Longitud or the sign
        /// changes, and never for the text fields.
        /// </summary>
        internal Action? ParcialChanged;

        public MedicionLineVm(MeasurementLineRow source) => Source = source;

        /// <summary>
        /// Each text property writes through to the row and raises a notice only when the value
        /// differs.
        /// </summary>
        public string Comentario { get => Source.Comentario; set { if (Source.Comentario != value) { Source.Comentario = value; OnPropertyChanged(nameof(Comentario)); } } }
        public string Plano { get => Source.Plano; set { if (Source.Plano != value) { Source.Plano = value; OnPropertyChanged(nameof(Plano)); } } }
        public string RevisionPlano { get => Source.RevisionPlano; set { if (Source.RevisionPlano != value) { Source.RevisionPlano = value; OnPropertyChanged(nameof(RevisionPlano)); } } }
        public string Piso { get => Source.Piso; set { if (Source.Piso != value) { Source.Piso = value; OnPropertyChanged(nameof(Piso)); } } }
        public string Sector { get => Source.Sector; set { if (Source.Sector != value) { Source.Sector = value; OnPropertyChanged(nameof(Sector)); } } }

        public decimal Longitud
        {
            get => Source.Longitud;
            set
            {
                // Equal values return early, so a no-op edit causes no notifications and no parent
                // recalculation.
                if (Source.Longitud == value) return;
                Source.Longitud = value;
                OnPropertyChanged(nameof(Longitud));
                OnPropertyChanged(nameof(Parcial));
                ParcialChanged?.Invoke();
            }
        }

        public bool IsDeduccion
        {
            // Any negative Signo reads as a deduction; zero or positive reads as an addition.
            get => Source.Signo < 0;
            set
            {
                // There is no equality check, so setting the same value still rewrites Signo as -1
                // or 1 and triggers the parent recalculation.
                Source.Signo = value ? -1 : 1;
                OnPropertyChanged(nameof(IsDeduccion));
                OnPropertyChanged(nameof(Parcial));
                ParcialChanged?.Invoke();
            }
        }

        /// <summary>
        /// Parcial de la línea. Delegado a MeasurementLineService para consistencia.
        /// </summary>
        public decimal Parcial => MeasurementLineService.ComputeParcial(Source, null);
    }

    /// <summary>
    /// Una partida del itemizado dentro de la Cubicación.
    /// </summary>
    public sealed class PartidaListItemVm : ViewModelBase
    {
        /// <summary>
        /// Local copies of row state; setters raise notices for the derived text that depends on
        /// them.
        /// </summary>
        private bool isActiva, isTagged;
        private int recursoCount;
        private bool excluidoCubicacion;
        private string motivoNoCubicar;

        /// <summary>
        /// hasIssues and the partida/title split are fixed here; a later change to the row's
        /// EsTitulo shows in EsTitulo but not in EsPartida.
        /// </summary>
        public PartidaListItemVm(ItemizadoRow row, int recursoCount = 0, bool hasIssues = false, bool isPureSectionTitle = false)
        {
            // A null row throws at once, because most members read from it.
            source = row ?? throw new ArgumentNullException(nameof(row));
            Id = row.Id;
            codigo = row.Item ?? "";
            descripcion = row.Descripcion ?? "";
            EsPartida = !row.EsTitulo;
            excluidoCubicacion = row.ExcluidoCubicacion;
            motivoNoCubicar = row.MotivoNoCubicar ?? "";
            // Assigned through the property, so its change notices also fire during construction.
            RecursoCount = recursoCount;
            HasIssues = hasIssues;
            cantidadFormula = row.CantidadFormula ?? string.Empty;
        }

        public ItemizadoRow Source => source;
        private readonly ItemizadoRow source;
        public string Id { get; }
        public bool EsTitulo => source.EsTitulo;
        public int NivelJerarquico => source.NivelJerarquico;

        private string codigo;
        /// <summary>
        /// Code and description update only the local copies, then refresh the label and tooltip
        /// that include them.
        /// </summary>
        public string Codigo { get => codigo; set { if (SetProperty(ref codigo, value ?? "")) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(ExclusionTooltip)); } } }
        private string descripcion;
        public string Descripcion { get => descripcion; set { if (SetProperty(ref descripcion, value ?? "")) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(ExclusionTooltip)); } } }
        public bool IsTagged { get => isTagged; set => SetProperty(ref isTagged, value); }

        public string MotivoNoCubicar
        {
            get => motivoNoCubicar;
            set
            {
                if (SetProperty(ref motivoNoCubicar, value ?? ""))
                {
                    OnPropertyChanged(nameof(ExclusionTooltip));
                    OnPropertyChanged(nameof(StatusBadgeText));
                }
            }
        }

        public string Unidad
        {
            get => source.Unidad ?? "";
            set
            {
                var next = value ?? "";
                // Ordinal comparison with null treated as empty, so going from null to "" is not a
                // change.
                if (string.Equals(source.Unidad ?? "", next, StringComparison.Ordinal)) return;
                source.Unidad = next;
                OnPropertyChanged(nameof(Unidad));
                OnPropertyChanged(nameof(SinValorizacionGlobal));
                OnPropertyChanged(nameof(HasMissingGlobalUnidad));
                OnPropertyChanged(nameof(StatusBadgeText));
                OnPropertyChanged(nameof(ExclusionTooltip));
            }
        }

        public bool EsPartida { get; }

        public bool ExcluidoCubicacion
        {
            get => excluidoCubicacion;
            set
            {
                if (SetProperty(ref excluidoCubicacion, value))
                {
                    OnPropertyChanged(nameof(ExclusionTooltip));
                    OnPropertyChanged(nameof(SinValorizacionGlobal));
                    OnPropertyChanged(nameof(HasMissingGlobalUnidad));
                    OnPropertyChanged(nameof(HasMissingGlobalCantidad));
                    OnPropertyChanged(nameof(StatusBadgeText));
                }
            }
        }

        public decimal Cantidad
        {
            get => source.Cantidad;
            set
            {
                // An unchanged quantity returns early; otherwise the row is updated and every
                // flag, badge and tooltip that reads Cantidad is notified.
                if (source.Cantidad == value) return;
                source.Cantidad = value;
                OnPropertyChanged(nameof(Cantidad));
                OnPropertyChanged(nameof(SinValorizacionGlobal));
                OnPropertyChanged(nameof(HasMissingGlobalCantidad));
                OnPropertyChanged(nameof(StatusBadgeText));
                OnPropertyChanged(nameof(ExclusionTooltip));
            }
        }

        private string cantidadFormula = "";
        public string CantidadFormula
        {
            get => cantidadFormula;
            set
            {
                if (SetProperty(ref cantidadFormula, value ?? ""))
                {
                    // The row receives the formula only when the local value actually changed.
                    source.CantidadFormula = value ?? "";
                    OnPropertyChanged(nameof(CantidadToolTip));
                }
            }
        }

        public string CantidadToolTip
        {
            get
            {
                if (string.IsNullOrWhiteSpace(cantidadFormula))
                {
                    return "Cantidad oficial de la partida. No modifica las cantidades de cada material.";
                }
                // Whole quantities use N0 and others keep up to two decimals; with en-US settings
                // 1500 shows as "1,500" and 12.5 as "12.5".
                return $"Fórmula: {cantidadFormula}\nResultado: {(Cantidad % 1 == 0 ? Cantidad.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : Cantidad.ToString("#,##0.##", System.Globalization.CultureInfo.CurrentCulture))}";
            }
        }

        public int RecursoCount
        {
            get => recursoCount;
            // The resource count feeds every derived flag, so a change notifies all of them.
            set { if (SetProperty(ref recursoCount, value)) { OnPropertyChanged(nameof(TieneCubicacion)); OnPropertyChanged(nameof(SinValorizacionGlobal)); OnPropertyChanged(nameof(HasMissingGlobalUnidad)); OnPropertyChanged(nameof(HasMissingGlobalCantidad)); OnPropertyChanged(nameof(StatusBadgeText)); OnPropertyChanged(nameof(ExclusionTooltip)); } }
        }
        public bool TieneCubicacion => recursoCount > 0;
        /// <summary>
        /// Missing-value flags apply only to partidas that have resources and are not excluded;
        /// e.g. RecursoCount 3, Cantidad 0 and Unidad "m2" set SinValorizacionGlobal and
        /// HasMissingGlobalCantidad but not HasMissingGlobalUnidad.
        /// </summary>
        public bool SinValorizacionGlobal => EsPartida && TieneCubicacion && !ExcluidoCubicacion && (Cantidad <= 0 || string.IsNullOrWhiteSpace(Unidad));
        public bool HasMissingGlobalUnidad => EsPartida && TieneCubicacion && !ExcluidoCubicacion && string.IsNullOrWhiteSpace(Unidad);
        public bool HasMissingGlobalCantidad => EsPartida && TieneCubicacion && !ExcluidoCubicacion && Cantidad <= 0;
        public bool HasIssues { get; }

        public bool IsActiva { get => isActiva; set => SetProperty(ref isActiva, value); }

        public string DisplayLabel
        {
            get
            {
                // Titles show no code and are indented two spaces below level 2 and four spaces
                // otherwise; partidas join code and description with two spaces.
                if (!EsPartida) return source.NivelJerarquico < 2 ? "  " + Descripcion : "    " + Descripcion;
                return !string.IsNullOrWhiteSpace(Codigo) ? Codigo + "  " + Descripcion : Descripcion;
            }
        }

        /// <summary>
        /// Etiqueta lateral semántica para no confundir "omitida/excluida" con
        /// partidas completas o estados con observaciones.
        /// </summary>
        public string StatusBadgeText
        {
            get
            {
                // Checks in priority order: a stated reason, then missing global values, then
                // observations, then no resources, else Cubicada; the first match wins.
                var motivo = MotivoNoCubicar.Trim();
                if (!string.IsNullOrEmpty(motivo)) return motivo;
                if (SinValorizacionGlobal)
                {
                    if (HasMissingGlobalUnidad && HasMissingGlobalCantidad) return "Sin unidad ni cant. global";
                    if (HasMissingGlobalCantidad) return "Sin cantidad global";
                    // Reached when SinValorizacionGlobal holds but the quantity is positive, so
                    // only the unit is missing.
                    return "Sin unidad global";
                }
                if (HasIssues) return "Con observaciones";
                if (!TieneCubicacion) return "Sin cubicación";
                return "Cubicada";
            }
        }

        /// <summary>
        /// Hover descriptivo: qué partida es y por qué está omitida (o dónde está el problema).
        /// </summary>
        public string ExclusionTooltip
        {
            get
            {
                var motivo = MotivoNoCubicar.Trim();
                // A stated reason is appended under the label and hides any missing-value warning.
                if (!string.IsNullOrEmpty(motivo)) return DisplayLabel + "\n" + motivo;
                if (SinValorizacionGlobal)
                {
                    if (HasMissingGlobalUnidad && HasMissingGlobalCantidad) return DisplayLabel + "\n⚠️ Partida cubicada sin unidad ni cantidad global (arriba).";
                    if (HasMissingGlobalCantidad) return DisplayLabel + "\n⚠️ Partida cubicada con cantidad global en cero (arriba).";
                    return DisplayLabel + "\n⚠️ Partida cubicada sin unidad de medida global (arriba).";
                }
                return DisplayLabel;
            }
        }
    }
}
