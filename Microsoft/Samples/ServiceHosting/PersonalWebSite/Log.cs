using System.Diagnostics;
using System.Globalization;

namespace Microsoft.Samples.ServiceHosting.PersonalWebSite
{
    /// <summary>
    /// Writes the site's events to the trace listeners, with the kind as their category.
    /// </summary>
    internal static class Log
    {
        internal static void Write(EventKind kind, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), kind.ToString());
        }
    }
}
