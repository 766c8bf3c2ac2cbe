/*
 * Flattens an exception chain into one string, writing each exception's message and then its stack
 * trace, from the outermost to the innermost.
 */
using System;
using System.Text;

namespace Elrelia.Signer.Core.Exceptions
{
    public static class ExceptionHelper
    {
        public static string GetMessageStack(Exception ex)
        {
            var message = new StringBuilder();
            // A null exception gives an empty string.
            while (ex != null)
            {
                message.AppendLine(ex.Message);
                message.AppendLine(ex.StackTrace);
                ex = ex.InnerException;
            }

            return message.ToString();
        }
    }
}
