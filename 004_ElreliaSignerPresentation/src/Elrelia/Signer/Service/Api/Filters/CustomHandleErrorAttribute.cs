/*
 * Web API exception filter that turns an exception from a decorated controller into a 500 response
 * carrying JSON text. Handled exceptions expose their message and Code. Any other exception gets
 * an "Unhandled Exception - " prefix, its stack trace and the code "0".
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using Elrelia.Signer.API;
using Elrelia.Signer.API.Utils;
using Elrelia.Signer.Enroll.Exceptions;
using Newtonsoft.Json.Linq;

namespace Elrelia.Signer.Service.Api.Filters
{
    public class CustomHandleErrorAttribute : ExceptionFilterAttribute
    { 
        public override void OnException(HttpActionExecutedContext context)
        {            
            // InnerException?.Message leaves the Message field null when there is no inner
            // exception.
            if (context.Exception is HandledException exception)
            {
                var content = JObject.FromObject(new
                {
                    FriendlyMessage = exception.Message,
                    Message = context.Exception.InnerException?.Message,
                    ExceptionCode = exception.Code,
                });

                // A string passed to CreateErrorResponse becomes the error's Message, so clients
                // receive this JSON as text inside that field and must parse it a second time.
                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, content.ToString());                
            }
            else
            {
                var content = JObject.FromObject(new
                {
                    FriendlyMessage = "Unhandled Exception - " + context.Exception.Message,
                    Message = context.Exception.InnerException?.Message,
                    StackTrace = context.Exception.StackTrace,
                    ExceptionCode = "0"
                });

                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, content.ToString());
            }
        }
    }
}
