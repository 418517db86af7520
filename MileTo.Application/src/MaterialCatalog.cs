namespace MileTo
{
    /// <summary>
    /// Filtro por ficha técnica Cotización (niveles 1..N): Categoría → Subcategoría → Subcategoría2 → Tipo instalación → Especificación técnica.
    /// Cualquier nivel vacío = sin restricción en ese eslabón.
    /// </summary>
    public sealed class MaterialCatalogFilter
    {
        public string Categoria { get; set; } = "";
        public string Subcategoria { get; set; } = "";
        /// <summary>Sub-clasificación (p. ej. chafa): se omite en el filtro si viene vacía.</summary>
        public string Subcategoria2 { get; set; } = "";
        public string TipoInstalacion { get; set; } = "";
        public string EspecificacionTecnica { get; set; } = "";

        /// <summary>
        /// Whitespace-only levels count as empty, matching the rule that an empty level puts no
        /// restriction on the filter.
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(Categoria) &&
            string.IsNullOrWhiteSpace(Subcategoria) &&
            string.IsNullOrWhiteSpace(Subcategoria2) &&
            string.IsNullOrWhiteSpace(TipoInstalacion) &&
            string.IsNullOrWhiteSpace(EspecificacionTecnica);
    }

    public sealed class MaterialCatalogQuickFilter
    {
        public string Label { get; set; } = "";
        public string Hint { get; set; } = "";
        /// <summary>
        /// Count is set by the caller; nothing here keeps it in step with Filter.
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// Starts as an empty filter, so a new quick filter does not restrict anything until its
        /// levels are set.
        /// </summary>
        public MaterialCatalogFilter Filter { get; set; } = new();
    }
}
