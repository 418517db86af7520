/*
 * Wraps one final-review issue for display by forwarding its fields, turning its severity into
 * four flags for bindings, and building location and resource texts that fall back when fields are
 * blank.
 */
namespace MileTo.Wpf.Features.Review;

public sealed class ReviewIssueVm(FinalReviewIssue source)
{
    public FinalReviewIssue Source { get; } = source;

    public string SeverityText => Source.SeverityText;
    public string CategoryText => Source.CategoryText;
    public string ItemId => Source.ItemId;
    public string Item => Source.Item;
    public string Partida => Source.Partida;
    public string Codigo => Source.Codigo;
    public string Descripcion => Source.Descripcion;
    public int Count => Source.Count;
    public string Problem => Source.Problem;
    public string Recommendation => Source.Recommendation;
    public FinalReviewSeverity Severity => Source.Severity;

    public bool IsBlocker => Severity == FinalReviewSeverity.Blocker;
    public bool IsCritical => Severity == FinalReviewSeverity.Critical;
    public bool IsWarning => Severity == FinalReviewSeverity.Warning;
    public bool IsInfo => Severity == FinalReviewSeverity.Info;

    /// <summary>
    /// The first field that is not null or whitespace wins, in the order Partida, Item, ItemId, and
    /// otherwise "General". For example, a blank Partida with Item "3.1" gives "3.1".
    /// </summary>
    public string PartidaNombre =>
        !string.IsNullOrWhiteSpace(Partida) ? Partida :
        !string.IsNullOrWhiteSpace(Item) ? Item :
        !string.IsNullOrWhiteSpace(ItemId) ? ItemId : "General";

    /// <summary>
    /// The two fields are joined as "Item · Partida" only when both are filled; otherwise
    /// PartidaNombre is reused.
    /// </summary>
    public string UbicacionCompleta =>
        string.IsNullOrWhiteSpace(Item) || string.IsNullOrWhiteSpace(Partida)
            ? PartidaNombre
            : $"{Item} · {Partida}";

    /// <summary>
    /// Shows "Codigo · Descripcion" when both are set, whichever one is set when only one is, and
    /// an em dash when both are blank.
    /// </summary>
    public string RecursoInfo =>
        string.IsNullOrWhiteSpace(Codigo) ? (string.IsNullOrWhiteSpace(Descripcion) ? "—" : Descripcion) :
        string.IsNullOrWhiteSpace(Descripcion) ? Codigo : $"{Codigo} · {Descripcion}";
}
