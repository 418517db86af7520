using CommunityToolkit.Mvvm.ComponentModel;

namespace MileTo.Wpf.Features.Versions;

public enum RevisionDiffFilterMode
{
    Todos,
    SoloAdicionales,
    SoloModificados,
    SoloDeductivos,
    SoloSinCambios,
}
