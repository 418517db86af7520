/*
 * Models one indirect staffing role costed in CLP; TotalClp computes its cost and Validate returns
 * Spanish error messages, with an empty list when the row is valid.
 */
namespace MileTo;

public sealed class StaffingRoleRow
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Cargo { get; set; } = "";
    public decimal DedicacionPct { get; set; } = 100m;
    public int Meses { get; set; } = 1;
    public decimal TarifaMensualClp { get; set; } = 0m;

    /// <summary>
    /// A negative rate or month count is treated as zero and dedication is clamped to 0-100, so the
    /// total is never negative; 1,000,000 at 50% for 3 months gives 1,500,000.
    /// </summary>
    public decimal TotalClp
        => System.Math.Max(0m, TarifaMensualClp)
         * (System.Math.Clamp(DedicacionPct, 0m, 100m) / 100m)
         * System.Math.Max(0, Meses);

    public System.Collections.Generic.IReadOnlyList<string> Validate()
    {
        var errs = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(Cargo))
            errs.Add("La dotación indirecta necesita un cargo (Administrador, Supervisor, etc.).");
        if (DedicacionPct < 0m || DedicacionPct > 100m)
            errs.Add($"Dedicación {DedicacionPct:0.##}% fuera de rango [0-100].");
        if (Meses < 0)
            errs.Add("Los meses no pueden ser negativos.");
        return errs;
    }
}
