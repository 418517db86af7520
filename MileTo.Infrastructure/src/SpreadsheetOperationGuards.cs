namespace MileTo.Infrastructure;

/// <summary>
/// Runs a spreadsheet operation and reports any failure as a ProjectOperationException of the
/// given kind with the given message for the user; the original error stays as inner exception.
/// </summary>
public static class SpreadsheetOperationGuards
{
    public static T Execute<T>(ProjectOperationKind kind, Func<T> operation, string userMessage)
    {
        try
        {
            return operation();
        }
        catch (ProjectOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ProjectOperationException(kind, userMessage, ex);
        }
    }
}
