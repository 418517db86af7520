/*
 * Wraps one priced material as a bindable grid row, taken either from the shared price bank or
 * from the project's own material list. Text setters turn null into "" and raise a change
 * notification. Price setters also notify every derived status property, because the status badge
 * is computed from the two prices and from the age of FechaPrecio. Guardar writes the edited
 * values back to the matching session material row. For rows built from the bank, it then also
 * updates the bank entry and upserts it through the store.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Cubicacion;

public sealed class PrecioListaMaterialVm : INotifyPropertyChanged
{
    /// <summary>
    /// These backing fields are never null, because each setter swaps a null for "".
    /// </summary>
    private string codigo = "";
    private string descripcion = "";
    private string unidad = "";

    /// <summary>
    /// Each instance gets a new 32-character hex id in the "N" format, with no dashes; it is not
    /// copied from the bank entry or the material row.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Codigo   { get => codigo;      set { codigo      = value ?? ""; OnPropertyChanged(); } }
    public string Descripcion { get => descripcion; set { descripcion = value ?? ""; OnPropertyChanged(); } }
    public string Unidad   { get => unidad;      set { unidad      = value ?? ""; OnPropertyChanged(); } }
    /// <summary>
    /// Categoria, Proveedor and FechaPrecio raise no notification, so bound views pick up changes
    /// to them only when some other notification fires.
    /// </summary>
    public string Categoria { get; set; } = "";

    private decimal matClp;
    public decimal MatClp
    {
        get => matClp;
        set { matClp = value; NotifyPriceChanged(); }
    }

    private decimal moClp;
    public decimal MoClp
    {
        get => moClp;
        set { moClp = value; NotifyPriceChanged(); }
    }

    /// <summary>
    /// Changing either price can flip SinPrecio and every Estado* value, so both prices and all
    /// derived names are raised together, whichever price changed.
    /// </summary>
    private void NotifyPriceChanged()
    {
        OnPropertyChanged(nameof(MatClp));
        OnPropertyChanged(nameof(MoClp));
        OnPropertyChanged(nameof(SinPrecio));
        OnPropertyChanged(nameof(EstadoDisplay));
        OnPropertyChanged(nameof(EstadoBadgeBackground));
        OnPropertyChanged(nameof(EstadoBadgeBorder));
        OnPropertyChanged(nameof(EstadoBadgeForeground));
        OnPropertyChanged(nameof(EstadoDotBrush));
    }

    /// <summary>
    /// A row counts as having no price only when both prices are zero, e.g. MatClp 0 and MoClp 1500
    /// gives false.
    /// </summary>
    public bool SinPrecio => MatClp == 0m && MoClp == 0m;
    public string Proveedor { get; set; } = "";
    public DateTime FechaPrecio { get; set; } = DateTime.Today;

    /// <summary>
    /// An unset date (default) counts as age 0, and a future date clamps to 0, so both read as
    /// current. For example, a price dated 100 days before today gives 100.
    /// </summary>
    public int AntiguedadDias => FechaPrecio == default
        ? 0
        : Math.Max(0, (DateTime.Today - FechaPrecio.Date).Days);

    /// <summary>
    /// The thresholds are inclusive: 90 gives "Vigente", 91 to 180 gives "Revisar", and 181 or more
    /// gives "Vencido". With the 100-day example this is "Revisar".
    /// </summary>
    public string VigenciaLabel => AntiguedadDias switch
    {
        <= 90  => "Vigente",
        <= 180 => "Revisar",
        _      => "Vencido",
    };

    /// <summary>
    /// These keys are what the Estado* brush switches match on, so renaming one here changes which
    /// brush they pick.
    /// </summary>
    public string VigenciaColor => AntiguedadDias switch
    {
        <= 90  => "Success",
        <= 180 => "Amber",
        _      => "Danger",
    };

    /// <summary>Texto del badge de estado visible en la grilla: "Sin precio" / "Vigente" / "Revisar" / "Vencido".</summary>
    public string EstadoDisplay => SinPrecio ? "Sin precio" : VigenciaLabel;

    /// <summary>Color de fondo del badge según estado.</summary>
    public string EstadoBadgeBackground => SinPrecio
        ? "#FFFBEB"
        : VigenciaColor switch { "Success" => "#ECFDF5", "Amber" => "#FFFBEB", _ => "#FEF2F2" };

    /// <summary>Color de borde del badge según estado.</summary>
    public string EstadoBadgeBorder => SinPrecio
        ? "#FDE68A"
        : VigenciaColor switch { "Success" => "#A7F3D0", "Amber" => "#FDE68A", _ => "#FECACA" };

    /// <summary>Color del texto del badge según estado.</summary>
    public string EstadoBadgeForeground => SinPrecio
        ? "#B45309"
        : VigenciaColor switch { "Success" => "#047857", "Amber" => "#B45309", _ => "#B91C1C" };

    /// <summary>Color del punto indicador según estado.</summary>
    public string EstadoDotBrush => SinPrecio
        ? "#F59E0B"
        : VigenciaColor switch { "Success" => "#10B981", "Amber" => "#F59E0B", _ => "#EF4444" };

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling setter's property name;
    /// NotifyPriceChanged passes each name explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string prop = "")
        => PropertyChanged?.Invoke(this, new(prop));

    /// <summary>
    /// The chained private constructor runs first, so session is set before the property setters
    /// below run. The entry reference is kept so Guardar can write back to the same object.
    /// </summary>
    public PrecioListaMaterialVm(PriceBankEntry entry, BudgetProjectSession session) : this(session, esSoloProyecto: false, materialRow: null)
    {
        bankEntry = entry;
        Codigo = entry.Codigo;
        Descripcion = entry.Descripcion;
        Unidad = entry.Unidad;
        Categoria = entry.Categoria;
        MatClp = entry.MatClp;
        MoClp = entry.MoClp;
        Proveedor = entry.Proveedor;
        FechaPrecio = entry.FechaPrecio;
    }

    /// <summary>
    /// A project-only row keeps its MaterialRow and leaves bankEntry null, so Guardar never touches
    /// the bank for it.
    /// </summary>
    public PrecioListaMaterialVm(MaterialRow material, BudgetProjectSession session) : this(session, esSoloProyecto: true, materialRow: material)
    {
        Codigo = material.Codigo;
        Descripcion = material.Descripcion;
        Unidad = material.Unidad;
        Categoria = material.Categoria;
        MatClp = material.MatClp;
        MoClp = material.MoClp;
        Proveedor = material.Proveedor;
        FechaPrecio = material.FechaPrecio;
    }

    private PrecioListaMaterialVm(BudgetProjectSession session, bool esSoloProyecto, MaterialRow? materialRow)
    {
        this.session = session;
        EsSoloProyecto = esSoloProyecto;
        this.materialRow = materialRow;
    }

    private readonly PriceBankEntry? bankEntry;
    private readonly MaterialRow? materialRow;
    private readonly BudgetProjectSession session;

    public bool EsSoloProyecto { get; }
    /// <summary>
    /// The session row is either the wrapped MaterialRow or, for bank rows, the first session
    /// material whose code matches the current, possibly edited, Codigo. Both targets get today's
    /// date, not this row's FechaPrecio. Their UF values are recomputed from valorUfClp.
    /// </summary>
    public void Guardar(IPriceBankStore store, decimal valorUfClp)
    {
        var row = materialRow ?? session.Materiales.FirstOrDefault(x => CodeHelper.Match(x.Codigo, Codigo));
        // If no session material matches, the session is left unchanged but a bank-backed row is
        // still saved to the store below.
        if (row != null)
        {
            row.Codigo = Codigo;
            row.Descripcion = Descripcion;
            row.Unidad = Unidad;
            row.MatClp = MatClp;
            row.MoClp = MoClp;
            row.Proveedor = Proveedor;
            row.FechaPrecio = DateTime.Today;
            row.UltimaActualizacionPrecio = AppClock.Now;
            row.RecalcularUf(valorUfClp);
        }

        // Only bank-backed rows reach the bank update and store.Upsert.
        if (EsSoloProyecto || bankEntry == null)
            return;

        bankEntry.Codigo = Codigo;
        bankEntry.Descripcion = Descripcion;
        bankEntry.Unidad = Unidad;
        bankEntry.MatClp = MatClp;
        bankEntry.MoClp = MoClp;
        bankEntry.FechaPrecio = DateTime.Today;
        bankEntry.Proveedor = Proveedor;
        bankEntry.RecalcularUf(valorUfClp);
        store.Upsert(bankEntry);
    }
}
