/*
 * Carries a ProjectOperationKind and a user-facing message for a failed project operation; the
 * message also becomes the exception Message, optionally wrapping an inner exception.
 */
namespace MileTo
{
    /// <summary>
    /// Excepción estructurada para operaciones de proyecto.
    /// </summary>
    public sealed class ProjectOperationException : System.Exception
    {
        public ProjectOperationException(ProjectOperationKind kind, string userMessage, System.Exception? innerException = null)
            : base(userMessage, innerException)
        {
            Kind = kind;
            UserMessage = userMessage;
        }

        public ProjectOperationKind Kind { get; }
        public string UserMessage { get; }
    }
}
