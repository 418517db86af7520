/*
 * Completion state of a partida, numbered explicitly from Empty as 0 to Completed as 2.
 */
namespace MileTo;

public enum PartidaCompletionState
{
    Empty = 0,
    Incomplete = 1,
    Completed = 2
}
