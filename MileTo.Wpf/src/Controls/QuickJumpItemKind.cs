/*
 * Four quick-jump item kinds: Partida, Capitulo, TableroSc and CircuitoSc.
 */
namespace MileTo.Wpf.Controls;

public enum QuickJumpItemKind
{
    Partida,
    Capitulo,
    TableroSc,
    CircuitoSc
}
