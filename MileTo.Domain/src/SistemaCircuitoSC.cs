namespace MileTo;

/// <summary>Codigo de sistema en circuito (M, T, EM, A, E...) y descripcion para subcalculo.</summary>
public sealed class SistemaCircuitoSC
{
    public string Codigo { get; set; } = "";

    public string Nombre { get; set; } = "";
}
