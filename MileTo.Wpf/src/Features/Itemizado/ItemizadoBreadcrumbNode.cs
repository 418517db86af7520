using System.Collections.ObjectModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Itemizado;

/// <summary>
/// Represents a single segment in the hierarchical breadcrumb navigation
/// (e.g., "A" > "A.1" > "A.1.2" for the selected estimate row).
/// </summary>
public sealed record ItemizadoBreadcrumbNode(string Item, string Descripcion, bool IsCurrent, ItemizadoRowVm? RowVm)
{
    /// <summary>
    /// Rows without an item code show only the description, with no leading space.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Item) ? Descripcion : $"{Item} {Descripcion}";
}

/// <summary>
/// Builds breadcrumb navigation purely from data already in the row view models,
/// without requiring any new storage fields. Walks up the tree via ParentId and
/// falls back to document-order-preceding title rows for legacy estimates.
/// </summary>
public sealed class ItemizadoBreadcrumbCoordinator
{
    private readonly Action<ItemizadoRowVm> onSelectRow;

    public ItemizadoBreadcrumbCoordinator(Action<ItemizadoRowVm> onSelectRow)
    {
        this.onSelectRow = onSelectRow ?? throw new ArgumentNullException(nameof(onSelectRow));
        // The command is disabled for the current node, since selecting the row already selected
        // would do nothing.
        NavigateToNodeCommand = new RelayCommand<ItemizadoBreadcrumbNode>(node =>
        {
            if (node?.RowVm is not null)
                this.onSelectRow(node.RowVm);
        }, node => node?.RowVm is not null && !node.IsCurrent);
    }

    public ObservableCollection<ItemizadoBreadcrumbNode> Nodes { get; } = [];

    public RelayCommand<ItemizadoBreadcrumbNode> NavigateToNodeCommand { get; }

    public bool HasNodes => Nodes.Count > 0;

    /// <summary>
    /// Rebuilds the breadcrumb chain for the currently selected row.
    /// </summary>
    /// <param name="selectedRow">The currently selected row (may be a title or subtitle).</param>
    /// <param name="rowsById">Lookup of all rows by estimate id.</param>
    /// <param name="allRows">All visible rows in document order, used for legacy parent detection.</param>
    public void UpdateBreadcrumb(
        ItemizadoRowVm? selectedRow,
        IReadOnlyDictionary<string, ItemizadoRowVm> rowsById,
        IReadOnlyList<ItemizadoRowVm> allRows)
    {
        Nodes.Clear();
        if (selectedRow is null) return;

        var chain = new List<ItemizadoBreadcrumbNode>();
        var current = selectedRow;
        // Each id is visited once, so a ParentId cycle or a self-reference ends the walk instead
        // of looping forever.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var isFirst = true;

        while (current is not null && visited.Add(current.Id))
        {
            // Inserting at the front builds the chain root-first; only the selected row is flagged
            // as current.
            chain.Insert(0, new ItemizadoBreadcrumbNode(current.Item, current.Descripcion, isFirst, current));
            isFirst = false;

            if (!string.IsNullOrWhiteSpace(current.Model.ParentId) &&
                rowsById.TryGetValue(current.Model.ParentId, out var parent))
            {
                current = parent;
            }
            else
            {
                // The positional fallback is used when ParentId is blank or points to an id not in
                // rowsById.
                current = FindPrecedingParent(current, allRows);
            }
        }

        foreach (var node in chain)
        {
            Nodes.Add(node);
        }
    }

    private static ItemizadoRowVm? FindPrecedingParent(ItemizadoRowVm current, IReadOnlyList<ItemizadoRowVm> allRows)
    {
        var currentIndex = -1;
        for (var i = 0; i < allRows.Count; i++)
        {
            // Matches by reference or by case-insensitive id, the same comparison as the visited
            // set.
            if (ReferenceEquals(allRows[i], current) || string.Equals(allRows[i].Id, current.Id, StringComparison.OrdinalIgnoreCase))
            {
                currentIndex = i;
                break;
            }
        }

        // The first row, or a row not found in allRows, has no preceding parent.
        if (currentIndex <= 0) return null;

        var currentLevel = current.WbsLevel;

        // Walk backward to find the nearest title row with a strictly shallower level.
        for (var i = currentIndex - 1; i >= 0; i--)
        {
            var candidate = allRows[i];
            // A strictly lower WbsLevel is needed; titles on the same level are siblings, not
            // parents.
            if (candidate.EsTitulo && candidate.WbsLevel < currentLevel)
                return candidate;
        }

        return null;
    }
}
