/*
 * Starts one LimsServer for the whole test run and sets the plug-in up against it as the host
 * would. Setting up takes three steps: write the settings file that Common reads, clear Common's
 * cached fields, then call Setup with the shared setup values.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

using CORE;
using CORE.Synchronizing;

using Lims;

using Microsoft.AspNetCore.Builder;

using Newtonsoft.Json;

using PnP.SyncSide;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quarelix.SyncSide.Tests
{
    /// <summary>The LIMS stand-in on loopback, and the plug-in set up against it as the host does.</summary>
    public static class TestHost
    {
        public static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "Quarelix.Settings.Json");
        public static readonly ClientSynchronizerSetup Setup = new ClientSynchronizerSetup
        {
            AppId = "test-app", Settings = new SynchronizerSettings(), CoreConnection = new CoreConnectionV8(), Logger = new HostLogger()
        };
        /// <summary>
        /// Being static, the server starts once, on first use of TestHost. Port 0 lets the system
        /// pick a free port, and Url holds the address it picked.
        /// </summary>
        public static readonly string Url = Start().Urls.First();

        public static WebApplication Start() =>
            LimsServer.Start("http://127.0.0.1:0", "lab", "lab-pass", 2, Path.Combine(AppContext.BaseDirectory, "lims-data.json"));

        /// <summary>Forgets what Common has loaded, as a new start of the host would.</summary>
        public static void Restart()
        {
            // The names must match Common's private static fields. A name that is not found gives
            // null from GetField, and the SetValue call then throws NullReferenceException.
            foreach (var field in new[] { "_settings", "_dataAccess", "_clientAccess" })
                typeof(Common).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static DataSynchronizer SetUp()
        {
            // The file must be written before Restart, so that Common's next load reads these
            // values.
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(new AppSettings
            {
                ConnectionString = Url, User = "lab", Pass = "lab-pass", SupportEmailAddress = "support@lab.test"
            }));
            Restart();
            var synchronizer = new DataSynchronizer();
            synchronizer.Setup(Setup);
            return synchronizer;
        }

        /// <summary>
        /// Each value is turned into text, so DBNull becomes "".
        /// </summary>
        public static string[] Column(DataTable table, string column) => table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
    }
}
