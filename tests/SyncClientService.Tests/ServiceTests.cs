/*
 * Invokes the service's non-public OnStart and OnStop by reflection and checks the thread held in
 * _syncThread. The thread is alive after OnStart and has ended by the time OnStop returns.
 */
using System.Reflection;
using System.Threading;
using Xunit;

namespace SyncClientService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void OnStartRunsTheSyncThreadAndOnStopEndsIt()
        {
            var client = new SyncClient();
            typeof(SyncClient).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, new object[] { new string[0] });
            var thread = (Thread) typeof(SyncClient).GetField("_syncThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);
            Assert.True(thread.IsAlive);

            typeof(SyncClient).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, null);
            Assert.False(thread.IsAlive);
        }
    }
}
