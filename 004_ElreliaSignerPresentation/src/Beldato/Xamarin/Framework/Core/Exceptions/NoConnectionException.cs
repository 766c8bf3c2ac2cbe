/*
 * Exception whose ResourceCode is always the NoConnectionError key.
 */
namespace Beldato.Xamarin.Framework.Core.Exceptions
{
    public class NoConnectionException : HandledException
    {
        public NoConnectionException()
        {
            ResourceCode = "NoConnectionError";
        }
    }    
}
