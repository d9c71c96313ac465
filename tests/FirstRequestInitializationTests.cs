/*
 * Runs the site's first-request set-up against a freshly created membership database. It then
 * checks that the configured admin is an Administrator, can sign in with the configured password,
 * and that a configuration-setting change, but not a topology change, cancels the role change so
 * the role restarts.
 */
using System.Configuration;
using System.IO;
using System.Web.Security;
using AzureHelpers;
using Microsoft.WindowsAzure.ServiceRuntime;
using Xunit;

public class FirstRequestInitializationTests
{
    [Fact]
    public void FirstRequestMakesTheAdminAnAdministratorAndSettingChangesRestartTheRole()
    {
        string adminName = "webmaster";
        File.Delete("aspnetdb.sqlite");
        Global.CreateMembershipDatabase("aspnetdb.sql");
        RoleEnvironment.IsAvailable = true;

        FirstRequestInitialization.Initialize(null, adminName);

        Assert.True(Roles.IsUserInRole(adminName, "Administrators"));
        Assert.True(Membership.ValidateUser(adminName, ConfigurationManager.AppSettings["AdminPassword"]));
        Assert.False(Membership.ValidateUser(adminName, adminName));
        Assert.Equal("admin@mail.example", Membership.GetUser(adminName).Email);
        Assert.True(RoleEnvironment.AnnounceChanging(new RoleEnvironmentConfigurationSettingChange()));
        Assert.False(RoleEnvironment.AnnounceChanging(new RoleEnvironmentTopologyChange()));
    }
}
