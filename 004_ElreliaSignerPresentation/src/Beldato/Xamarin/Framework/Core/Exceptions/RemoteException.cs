/*
 * Exceptions for failed HTTP calls that keep the status code and response body and pick a
 * ResourceCode from the status.
 */
using System.Net;

namespace Beldato.Xamarin.Framework.Core.Exceptions
{
    public class RemoteException : HandledException
    {
        public HttpStatusCode HttpCode { get; }
        public string ResponseContent { get; }
        public RemoteException(HttpStatusCode code, string responseContent)
        {
            HttpCode = code;
            ResponseContent = responseContent;
            // A 404 maps to RemoteNotFound, any status from 500 to 599 maps to
            // RemoteInternalError, and anything else, for example 401 or 302, maps to
            // RemoteOtherError.
            if (HttpCode == HttpStatusCode.NotFound)
            {
                ResourceCode = "RemoteNotFound";
            }
            else if ((int)HttpCode >= 500 && (int)HttpCode < 600)
            {
                ResourceCode = "RemoteInternalError";
            }
            else
            {
                ResourceCode = "RemoteOtherError";
            }
        }
    }
    public class ServiceAuthenticationException : RemoteException
    {
        public ServiceAuthenticationException(HttpStatusCode code, string responseContent) : base(code, responseContent)
        {            
            // This runs after the base constructor, so the key replaces whichever one the status
            // code chose.
            ResourceCode = "RemoteWrongCredentials";
        }
    }
}
