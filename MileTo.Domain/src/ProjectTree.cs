namespace MileTo;

#region TREE NODES

/// <summary>Un circuito eléctrico real: agrupa artefactos con sus parámetros eléctricos. Hijo de ConjuntoElectrico.</summary>
public sealed class PreCircuito : TreeNode
{
    /// <summary>
    /// The row is readonly, but it is a record with init-only members, so changing it means
    /// building a new node.
    /// </summary>
    public readonly CircuitoSCRow Data;

    public PreCircuito(CircuitoSCRow data, string label, string fullTitle)
        : base(label, fullTitle) { Data = data; }
}

/// <summary>Un artefacto real asignado a un circuito. Hijo de PreCircuito.</summary>
public sealed class PreArtefacto : TreeNode
{
    /// <summary>
    /// This holds the same row type as PotentialArtefactoNode. The two differ only by the node
    /// class.
    /// </summary>
    public readonly ArtefactoSCRow Data;

    public PreArtefacto(ArtefactoSCRow data, string label, string fullTitle)
        : base(label, fullTitle) { Data = data; }
}

/// <summary>Hoja virtual del potencial del presupuesto: un artefacto que el proyecto podría tener pero que aún no fue asignado a ningún espacio.
/// Persiste en la tabla <c>artefactos_sc</c> igual que un <see cref="PreArtefacto"/> real.
/// No se serializa al árbol persistente; <see cref="Data"/> contiene la fila real cuya lectura/escritura áfecta <c>artefactos_sc</c>.</summary>
public sealed class PotentialArtefactoNode : TreeNode
{
    /// <summary>
    /// This row is persisted like a real PreArtefacto, but the node itself is left out of the saved
    /// tree.
    /// </summary>
    public readonly ArtefactoSCRow Data;

    public PotentialArtefactoNode(ArtefactoSCRow data, string label, string fullTitle)
        : base(label, fullTitle) { Data = data;}
}
#endregion
