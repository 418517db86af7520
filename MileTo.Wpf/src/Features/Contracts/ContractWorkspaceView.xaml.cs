/*
 * Code-behind for the contract list view; it only loads its markup.
 */
using MileTo.Wpf.Features.Contracts;

namespace MileTo.Wpf.Features.Contracts;
public partial class ContractWorkspaceView : System.Windows.Controls.UserControl {
    public ContractWorkspaceView() { InitializeComponent(); }
}
