/*
 * Severity levels for log entries, including a separate container-error level.
 */
namespace Elrelia.Signer.Core.Utils.CRLogger.Models
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
        ErrorContainer
    }
}
