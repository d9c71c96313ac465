// Stand-in for the Azure fabric's role environment (Microsoft.WindowsAzure.ServiceRuntime): it is
// available only when the host says so, and the host announces changes through AnnounceChanging.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        public static bool IsAvailable { get; set; }

        public static event EventHandler<RoleEnvironmentChangingEventArgs> Changing;

        /// <summary>
        /// The fabric's side: tells the handlers of the coming changes; true when one cancelled them,
        /// which restarts the role.
        /// </summary>
        public static bool AnnounceChanging(params RoleEnvironmentChange[] changes)
        {
            var e = new RoleEnvironmentChangingEventArgs { Changes = new ReadOnlyCollection<RoleEnvironmentChange>(changes) };
            Changing?.Invoke(null, e);
            return e.Cancel;
        }
    }

    public class RoleEnvironmentChangingEventArgs : CancelEventArgs
    {
        public ReadOnlyCollection<RoleEnvironmentChange> Changes { get; internal set; }
    }

    public abstract class RoleEnvironmentChange
    {
    }

    public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange
    {
    }

    public class RoleEnvironmentTopologyChange : RoleEnvironmentChange
    {
    }
}
