namespace MileTo;

/// <summary>Categoría de la operación de proyecto que falló (ver <see cref="ProjectOperationException"/>).</summary>
public enum ProjectOperationKind
{
    ExcelImport,
    ExportFailed
}
