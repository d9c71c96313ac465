using System;
using Microsoft.Samples.ServiceHosting.StorageClient;

namespace Microsoft.Samples.ServiceHosting.PersonalWebSite
{
    /// <summary>
    /// Retry policies for the site's table access.
    /// </summary>
    internal static class ProviderRetryPolicies
    {
        /// <summary>
        /// Tries an action up to numberOfTries times, interval apart.
        /// </summary>
        internal static RetryPolicy RetryN(int numberOfTries, TimeSpan interval)
        {
            return RetryPolicies.RetryN(numberOfTries, interval);
        }
    }
}
