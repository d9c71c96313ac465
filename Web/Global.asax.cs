using System;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Web;
using System.Web.Hosting;
using AzureHelpers;
using BackupObjects;

/// <summary>
/// The site's start: backup storage when the application starts, the one-time set-up on the first request.
/// </summary>
public class Global : HttpApplication
{
    protected void Application_Start(object sender, EventArgs e)
    {
        CreateMembershipDatabase(HostingEnvironment.MapPath("~/App_Data/aspnetdb.sql"));
        BackupObjectsList.Initialize();
    }

    protected void Application_BeginRequest(object sender, EventArgs e)
    {
        FirstRequestInitialization.Initialize(Context, ConfigurationManager.AppSettings["AdminName"]);
    }

    /// <summary>
    /// Runs the schema of the membership and role providers' database, which creates the tables
    /// that are not there yet.
    /// </summary>
    internal static void CreateMembershipDatabase(string schemaFile)
    {
        var settings = ConfigurationManager.ConnectionStrings["LocalSqliteServer"];
        using (var connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection())
        {
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = File.ReadAllText(schemaFile);
            command.ExecuteNonQuery();
        }
    }
}
