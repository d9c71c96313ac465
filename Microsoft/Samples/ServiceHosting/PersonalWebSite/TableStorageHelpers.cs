using System;
using System.Data.Services.Client;
using System.Net;

namespace Microsoft.Samples.ServiceHosting.PersonalWebSite
{
    internal static class TableStorageHelpers
    {
        /// <summary>
        /// Reads the HTTP status of a failed table request; false when the exception carries none.
        /// </summary>
        internal static bool EvaluateException(InvalidOperationException exception, out HttpStatusCode status)
        {
            var clientException = exception as DataServiceClientException ?? exception.InnerException as DataServiceClientException;
            status = clientException == null ? 0 : (HttpStatusCode)clientException.StatusCode;
            return clientException != null;
        }
    }
}
