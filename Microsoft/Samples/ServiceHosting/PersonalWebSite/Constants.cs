/*
 * Holds length limits for table user and application names, and the severity levels passed to
 * Log.Write.
 */
namespace Microsoft.Samples.ServiceHosting.PersonalWebSite
{
    internal static class Constants
    {
        internal const int MaxTableUsernameLength = 256;
        internal const int MaxTableApplicationNameLength = 256;
    }

    internal enum EventKind
    {
        Critical,
        Error,
        Warning,
        Information,
        Verbose
    }
}
