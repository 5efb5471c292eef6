/*
 * Drives the client's private config download through SyncTest's reflection helpers against the
 * server process. The tests check when the table map is fetched again, what a rejected login
 * leaves behind, and that a new client takes its last sync times from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SyncClientService.SyncService;
using Xunit;

namespace SyncClientService.Tests
{
    public class ConfigTests : SyncTest
    {
        [Fact]
        public void TheMapIsFetchedFirstAndAgainOnlyWhenTheServerChangedIt()
        {
            Call(Client, "ConfigDownload", Server);
            var first = Get<List<Table>>(Client, "_config");
            Assert.Equal(new[] { "GROUPS", "PRODUCTS", "ORDERS" }, first.ConvertAll(t => t.ServerTableName));
            Assert.Equal(10000, Get<int>(Client, "_sleepTimeout"));

            // The sync times are reported and the map file is left as it is, so the second
            // download must keep the very same list object.
            Call(Client, "UpdateSyncTimes", Server);
            Call(Client, "ConfigDownload", Server);
            Assert.Same(first, Get<List<Table>>(Client, "_config"));

            // The server's ConfigChanged is the map file's write time, so moving that time forward
            // is what makes the client fetch the map again.
            File.SetLastWriteTime(Path.Combine(DataFolder, "TableMap.xml"), DateTime.Now.AddSeconds(1));
            Call(Client, "ConfigDownload", Server);
            Assert.NotSame(first, Get<List<Table>>(Client, "_config"));
        }

        [Fact]
        public void AWrongPasswordThrowsTheServersErrorAndSetsTheDefaultPause()
        {
            Call(Client, "ConfigDownload", Server);
            Set(Client, "_password", "wrong");

            var error = Assert.Throws<Exception>(() => Call(Client, "ConfigDownload", Server));
            Assert.Contains("password is wrong", error.Message);
            // After the failure the pause is 60000, not the 10000 the server sent earlier.
            Assert.Equal(60000, Get<int>(Client, "_sleepTimeout"));
        }

        [Fact]
        public void AClientStartedAfreshResumesFromTheSyncTimesItReported()
        {
            Cycle();
            var client = NewClient();
            Call(client, "ConfigDownload", Server);

            // Cycle reported the first client's times through UpdateSyncTimes, and the new client
            // reads them back as its last sync points.
            Assert.Equal(Get<DateTime>(Client, "_localTime"), Get<DateTime>(client, "_lastLocalSync"));
            Assert.Equal(Get<DateTime>(Client, "_remoteTime"), Get<DateTime>(client, "_lastRemoteSync"));
        }
    }
}
