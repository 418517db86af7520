namespace MileTo;

/// <summary>Nodo del árbol del proyecto: etiqueta corta y título completo.</summary>
public abstract class TreeNode
{
    protected TreeNode(string label, string fullTitle)
    {
        Label = label;
        FullTitle = fullTitle;
    }

    public string Label { get; }
    public string FullTitle { get; }
}
