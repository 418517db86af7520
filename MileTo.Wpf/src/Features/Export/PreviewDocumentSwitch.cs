/*
 * Tracks which exportable document is selected, by string id. It starts on the offer letter. The
 * command ignores blank ids and re-selection of the current id, and runs the callback only after a
 * real switch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Export;

/// <summary>
/// Switch visual tipo tab entre los documentos exportables.
/// El comando <see cref="SelectCommand"/> recibe el id de cada documento.
/// </summary>
public sealed class PreviewDocumentSwitch : ObservableObject
{
    public const string OfferLetterId = "OfferLetter";
    public const string OfferPdfId = "OfferPdf";
    public const string ResumenPdfId = "ResumenPdf";
    public const string ResumenExcelId = "ResumenExcel";

    private string selectedId = OfferLetterId;

    public PreviewDocumentSwitch(Action onChanged)
    {
        SelectCommand = new RelayCommand<string>(id =>
        {
            // An ordinal comparison, so repeated clicks on the active tab never fire onChanged.
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id, selectedId, StringComparison.Ordinal))
                return;
            SelectedId = id;
            // Runs after SelectedId is updated, so the callback sees the new id.
            onChanged();
        });
    }

    public string SelectedId
    {
        get => selectedId;
        private set => SetProperty(ref selectedId, value);
    }

    public System.Windows.Input.ICommand SelectCommand { get; }
}
