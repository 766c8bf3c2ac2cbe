namespace Elrelia.Signer.Core.Utils.CRLogger
{
    /// <summary>
    /// The int levels TreeLogger writes into Report.LogLevel: progress 0, warnings 1, exceptions 2,
    /// and 3 for a group header that holds an exception.
    /// </summary>
    public enum LogLevel
    {
        Debug = 0,
        Warning = 1,
        Exception = 2,
        Error = 3
    }
}
