/*
 * Runs one-time setup per AppDomain on the first request: Initialize guards a static flag with
 * double-checked locking so that ApplicationStartUponFirstRequest runs once, ensuring the
 * Administrators role and admin user exist and hooking the Azure Changing event.
 */
using System;
using System.Web;
using System.Linq;
using Microsoft.WindowsAzure.ServiceRuntime;
using System.Web.Security;
using System.Configuration;

namespace AzureHelpers
{
    /// <summary>
    /// Performs one-time application initialization on the first request and
    /// requests a role restart when configuration settings change.
    /// </summary>
    public class FirstRequestInitialization
    {
        /// <summary>
        /// This is set only after setup returns, so if setup throws it stays false and the next
        /// request retries.
        /// </summary>
        private static Boolean s_InitializedAlready = false;
        private static Object s_lock = new Object();

        public static void Initialize(HttpContext context, String adminName)
        {
            // If this application's initialization has been completed, just return.
            // This avoids taking a lock unneccessarily.
            if (s_InitializedAlready) return;

            // Else, take a lock to ensure that only 1 thread does initialization
            lock (s_lock)
            {
                // Now that we have the lock, double-check that we still need to do the initialization
                if (s_InitializedAlready) return;

                // Since we have the lock and no one has initialized yet, we will do it now
                ApplicationStartUponFirstRequest(context, adminName);

                // Records that we initialized this AppDomain
                s_InitializedAlready = true;
            }
        }

        private static void ApplicationStartUponFirstRequest(HttpContext context, String adminName)
        {
            if (!Roles.RoleExists("Administrators")) Roles.CreateRole("Administrators");

            // An existing user is left untouched, so the password setting only matters at first
            // creation.
            if (null == Membership.GetUser(adminName))
            {
                Membership.CreateUser(adminName, ConfigurationManager.AppSettings["AdminPassword"], "admin@mail.example");
                Roles.AddUserToRole(adminName, "Administrators");
            }

            // The hook is attached only when the Azure role runtime is present.
            if (RoleEnvironment.IsAvailable) RoleEnvironment.Changing += (sender, e) => 
            { 
                // Cancelling makes the runtime restart the instance rather than apply setting
                // changes in place. Other kinds of change pass through.
                if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange)) e.Cancel = true; 
            };
        }

    }
}
