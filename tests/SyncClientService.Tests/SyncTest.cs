/*
 * Base class for the tests. It rebuilds the Firebird database and starts the server as a separate
 * mono process for every test. Call, Get and Set reach SyncClient's non-public members by name, so
 * renaming one there breaks the tests only at run time. Cycle replays one sync pass, and Sql and
 * ServerRows render the rows of both sides as comma-joined text for comparison.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using SyncClientService.Helpers;
using SyncClientService.SyncService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncClientService.Tests
{
    // Each test gets a new client database from the example script and the sync server stand-in on a copy of the example data.
    public abstract class SyncTest : IDisposable
    {
        /// <summary>
        /// Five folders above the build output. The stubs/SyncServer paths below are taken from
        /// here.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["FbConnection"].ConnectionString;
        /// <summary>
        /// Each test instance gets a new temp folder, so the server's write-back to Data.xml never
        /// touches the copy under Root.
        /// </summary>
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected readonly SyncClient Client = NewClient();
        protected readonly SyncServiceClient Server;
        private readonly Process _server;

        static SyncTest()
        {
            // Under the test host, Mono's System.Web (loaded by the WCF client) swaps the configuration system for
            // one that can't see this assembly's App.config the first time Firebird connects: let it, then undo it.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var saved = configSystem.GetValue(null);
            new SyncServiceClient().Close();
            FbConnection.CreateDatabase(ConnectionString, overwrite: true);
            using (var conn = new FbConnection(ConnectionString))
            {
                conn.Open();
            }
            configSystem.SetValue(null, saved);
        }

        protected SyncTest()
        {
            var db = new FbConnectionStringBuilder(ConnectionString);
            FbConnection.CreateDatabase(ConnectionString, overwrite: true);
            // Loads the example schema into the new database. WaitForExit keeps the server and the
            // test from starting before the script has finished.
            Process.Start("isql-fb", $"-q -user {db.UserID} -password {db.Password} localhost:{db.Database} -i {Root}/stubs/SyncServer/ClientDatabase.sql").WaitForExit();

            Directory.CreateDirectory(DataFolder);
            foreach (var file in new[] { "TableMap.xml", "Data.xml" })
            {
                File.Copy(Path.Combine(Root, "stubs/SyncServer", file), Path.Combine(DataFolder, file));
            }
            // Picks the server build that matches this test assembly's configuration, such as
            // Debug or Release.
            var configuration = typeof(SyncTest).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            _server = Process.Start(new ProcessStartInfo("mono", $"{Root}/stubs/SyncServer/bin/{configuration}/net48/SyncServer.exe {DataFolder}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server prints its first line only after host.Open, so once it is read, calls
            // through Server find the server listening.
            _server.StandardOutput.ReadLine();
            Server = new SyncServiceClient();
        }

        public void Dispose()
        {
            _server.Kill();
            // Waits for the process to end, so the next test's server does not start while this
            // one is still running.
            _server.WaitForExit();
        }

        protected static SyncClient NewClient()
        {
            var client = new SyncClient();
            Set(client, "_user", ConfigurationManager.AppSettings["User"]);
            Set(client, "_password", ConfigurationManager.AppSettings["Password"]);
            return client;
        }

        protected static object Call(SyncClient client, string method, params object[] args)
        {
            try
            {
                // Only non-public instance methods are found. A wrong name gives null here and
                // then a NullReferenceException.
                return typeof(SyncClient).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the method's own exception with its stack trace, so tests can assert on
                // its type and message, as ConfigTests does with Assert.Throws<Exception>.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        protected static T Get<T>(SyncClient client, string field) =>
            (T) typeof(SyncClient).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);

        protected static void Set(SyncClient client, string field, object value) =>
            typeof(SyncClient).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(client, value);

        /// <summary>
        /// Throws unless ConfigDownload has filled _config with exactly one table of that name.
        /// </summary>
        protected Table Map(string table) => Get<List<Table>>(Client, "_config").Single(t => t.ServerTableName == table);

        // One cycle of MainThread, without its pauses.
        protected void Cycle()
        {
            Call(Client, "ConfigDownload", Server);
            // A null server makes Sync use Server. Each table goes to DownloadTable or UploadTable
            // according to its DownloadToClient flag, and all of them share one connection.
            Sync(null, Get<List<Table>>(Client, "_config").ToArray());
            Call(Client, "UpdateSyncTimes", Server);
        }

        protected void Sync(ISyncService server, params Table[] tables)
        {
            using (var conn = new FbConnection(ConnectionString))
            {
                conn.Open();
                foreach (var table in tables)
                {
                    Call(Client, table.DownloadToClient ? "DownloadTable" : "UploadTable", server ?? Server, table, conn);
                }
            }
        }

        // The rows that a statement returns, each as its values in the form that the client sends them.
        internal static List<string> Sql(string sql)
        {
            var rows = new List<string>();
            using (var conn = new FbConnection(ConnectionString))
            {
                conn.Open();
                using (var reader = new FbCommand(sql, conn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL column becomes an empty field, so "2,2,Saw,20," ends in a NULL
                        // PICTURE.
                        rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => Culture.GetStringOf(reader[i]))));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Reads the server's Data.xml straight from disk, where each row is an element named after
        /// its table. A missing column element gives an empty field.
        /// </summary>
        protected List<string> ServerRows(string table, params string[] columns) =>
            XDocument.Load(Path.Combine(DataFolder, "Data.xml")).Root.Elements(table)
                .Select(row => string.Join(",", columns.Select(c => (string) row.Element(c)))).ToList();
    }
}
