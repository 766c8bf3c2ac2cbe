using log4net;
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Presentation.Api.Controllers.Base;
using Elrelia.Signer.Presentation.Helpers;
using Elrelia.Signer.Presentation.Model;
using Elrelia.Signer.Service.Api.Filters;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using Elrelia.Signer.Enroll;
using Elrelia.Signer.API.Utils;
using System.Windows.Forms;

namespace Elrelia.Signer.Service.Api.Controllers
{
    [CustomHandleError]
    public class EnrollController : BaseApiController
    {
        /// <summary>
        /// Web API creates a controller per request, so this lock only coordinates one request
        /// thread with its callback.
        /// </summary>
        private readonly object _lockObj = new object();

        /// <summary>
        /// Attempts to verify connectivity with the service
        /// </summary>
        /// <returns>Returns the service name</returns>
        [HttpGet]
        public IHttpActionResult Ping()
        {
            var serviceName = Constants.AppName;

            // Taken from the running WinForms entry assembly.
            string serviceVersion = Application.ProductVersion;

            return Json($"Elrelia Enroll Service {serviceVersion}");
        }

        /// <summary>
        /// Initiate the CSR process.
        /// </summary>
        /// <param name="body">Parameters to use for CSR process</param>
        /// <returns>Json document with CSR generation result</returns>
        [HttpPost]
        public IHttpActionResult CreateCSR([FromBody]EnrollRequest body)
        {
            ResultDTO processResult = null;
            EnrollModel resultForCreateCSR = null;
            bool processed = false;

            // The subscriber may invoke the callback on another thread at any time, even before
            // Publish returns.
            EventAggregatorSingleton.Instance.GetEvent<EnrollRequestReceived>().Publish(new EnrollRequestPayload()
            {
                RequestParams = body,
                ResultCallback = (result, model) =>
                {
                    // Pulsing before assigning the fields is harmless because the waiter cannot
                    // resume until this lock is released.
                    lock (_lockObj)
                    {
                        // Pulse the thread so it exits the wait state
                        System.Threading.Monitor.Pulse(_lockObj);

                        // Set reult and processed model.
                        processResult = result;
                        resultForCreateCSR = model;
                        processed = true;
                    }
                }
            });

            // Place the current thread in a wait state until the callback has run; a callback that
            // ran before this point has already set the flag, so its pulse is not needed.
            lock (_lockObj)
            {
                while (!processed)
                {
                    // There is no timeout, so the request completes only after some subscriber
                    // invokes the callback.
                    System.Threading.Monitor.Wait(_lockObj);
                }
            }
            
            if (processResult.SuccessState != SuccessState.Success)
            {
                // A failed process answers 303 with the message as a plain-text body rather than
                // an error status.
                var msg = new HttpResponseMessage(HttpStatusCode.SeeOther) { Content = new StringContent(processResult.Message) };
                return ResponseMessage(msg);
            }

            return Json(resultForCreateCSR);
        }

        /// <summary>
        /// Initiate the import certificate process.
        /// </summary>
        /// <param name="body">Params to use for Import certificate process</param>
        /// <returns>Json document with enroll result generation</returns>
        [HttpPost]
        public IHttpActionResult ImportCertificate([FromBody] QuickEnrollRequest body)
        {
            ResultDTO processResult = null;
            EnrollModel resultForImportCert = null;
            bool processed = false;

            // Same publish-and-wait handshake as CreateCSR, using the quick-enroll event.
            EventAggregatorSingleton.Instance.GetEvent<QuickEnrollRequestReceived>().Publish(new QuickEnrollRequestPayload()
            {
                RequestParams = body,
                ResultCallback = (result, model) =>
                {
                    lock (_lockObj)
                    {
                        // Pulse the thread so it exits the wait state
                        System.Threading.Monitor.Pulse(_lockObj);

                        // Set reult and processed modeĺ.
                        processResult = result;
                        resultForImportCert = model;
                        processed = true;
                    }
                }
            });

            // Place the current thread in a wait state until the callback has run; a callback that
            // ran before this point has already set the flag, so its pulse is not needed.
            lock (_lockObj)
            {
                while (!processed)
                {
                    System.Threading.Monitor.Wait(_lockObj);
                }
            }

            if (processResult.SuccessState != SuccessState.Success)
            {
                var msg = new HttpResponseMessage(HttpStatusCode.SeeOther) { Content = new StringContent(processResult.Message) };
                return ResponseMessage(msg);
            }

            return Json(resultForImportCert);
        }

        /// <summary>
        /// Always answers "true". Exceptions thrown by the worker reach the CustomHandleError
        /// filter instead.
        /// </summary>
        [HttpGet]
        public string Get(string librarySelected, int slot = 0)
        {
            new EnrollWorker().GetObjects(librarySelected, slot);

            return "true";
        }

        [HttpGet]
        public string Delete(string librarySelected, int slot = 0)
        {
            new EnrollWorker().DeleteObjects(librarySelected, slot);

            return "true";
        }
    }
}
