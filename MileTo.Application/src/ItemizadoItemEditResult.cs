/*
 * Outcome of an item-code edit: Success flag, with ErrorMessage null on success.
 */
namespace MileTo
{
    public sealed record ItemizadoItemEditResult(bool Success, string ErrorMessage);
}
