namespace MileTo
{
    /// <summary>
    /// Resultado de importar una planilla actualizada al banco de precios.
    /// </summary>
    public sealed record PriceBankImportResult(int MaterialesProcesados, int EntradasGuardadas);
}
