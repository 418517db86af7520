/*
 * The offer wizard's three steps: Configure, Preview and Export.
 */
namespace MileTo.Wpf.Features.Export;

public enum OfferWizardStep
{
    Configure,
    Preview,
    Export
}
