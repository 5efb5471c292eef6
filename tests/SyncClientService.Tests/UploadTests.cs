/*
 * Tests that local ORDERS rows are uploaded through the sync client. Each test writes rows with
 * SQL, runs a full cycle or a sync of the ORDERS map, then checks local EXT_ID values and the
 * server's rows. Some tests change the ORDERS map after ConfigDownload and before syncing: page
 * size, return table, or cleared source ids. A RealProxy wraps the server so that WriteData can
 * time out a set number of times, or return a reply with its references emptied.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using SyncClientService.SyncService;
using Xunit;

namespace SyncClientService.Tests
{
    public class UploadTests : SyncTest
    {
        public UploadTests()
        {
            // A local row first, so that local ids differ from the server's: Hammer is 2 here, Brush 4.
            Sql("insert into PRODUCTS (NAME) values ('Local')");
            Cycle();
        }

        [Fact]
        public void NewAndChangedRowsReachTheServerAndNewOnesGetTheirIdsBack()
        {
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) values ('A-1', 4, 5)");
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) values ('A-2', 2, 1)");
            Cycle();
            // Each new row gets its server id back in EXT_ID, in insert order.
            Assert.Equal(new[] { "A-1,1", "A-2,2" }, Sql("select ORDER_NO, EXT_ID from ORDERS order by ID"));

            Sql("update ORDERS set QUANTITY = 7 where ORDER_NO = 'A-2'");
            Cycle();
            // Product ids are translated on upload: A-1's local product 4 arrives as 3, and A-2's
            // local product 2 arrives as 1.
            Assert.Equal(new[] { "1,A-1,3,5", "2,A-2,1,7" }, ServerRows("ORDERS", "ID", "ORDER_NO", "PRODUCT_ID", "QUANTITY"));
        }

        [Fact]
        public void MoreRowsThanMaxSyncRowsGoUpInPages()
        {
            // One order per local product, each pointing at that product's local id.
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) select 'B-' || ID, ID, 1 from PRODUCTS");
            Call(Client, "ConfigDownload", Server);
            // With four rows and a page size of 2, the upload takes two pages, and all rows still
            // get their ids.
            Map("ORDERS").MaxSyncRows = 2;
            Sync(null, Map("ORDERS"));

            Assert.Equal(new[] { "B-1,1", "B-2,2", "B-3,3", "B-4,4" }, Sql("select ORDER_NO, EXT_ID from ORDERS order by ID"));
            // B-1 points at the product 'Local', which has no server id, so its server PRODUCT_ID
            // is empty. The others shift down by one.
            Assert.Equal(new[] { "1,B-1,", "2,B-2,1", "3,B-3,2", "4,B-4,3" }, ServerRows("ORDERS", "ID", "ORDER_NO", "PRODUCT_ID"));
        }

        [Fact]
        public void ReferencesGoIntoTheReturnTableWhenTheMapNamesIt()
        {
            Sql("create table ORDER_REFS (ID integer, SERVER_ID integer)");
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) values ('C-1', 2, 1)");
            Sql("insert into ORDER_REFS (ID) select ID from ORDERS");
            Call(Client, "ConfigDownload", Server);
            Map("ORDERS").ClientExtIdReturnTableName = "ORDER_REFS";
            Map("ORDERS").ClientExtIdReturnDestinationColumn = "SERVER_ID";
            Sync(null, Map("ORDERS"));

            Assert.Equal(new[] { "1" }, Sql("select SERVER_ID from ORDER_REFS"));
            // When a return table is named, the server id lands in ORDER_REFS.SERVER_ID and EXT_ID
            // stays empty.
            Assert.Equal(new[] { "" }, Sql("select EXT_ID from ORDERS"));
        }

        [Fact]
        public void WriteDataIsTriedAgainAfterATimeoutAsManyTimesAsSet()
        {
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) values ('D-1', 2, 1)");
            Call(Client, "ConfigDownload", Server);

            // Three timeouts in a row make the TimeoutException escape. With two, the third call
            // goes through.
            Assert.Throws<TimeoutException>(() => Sync(Faulty(3, false), Map("ORDERS")));
            Sync(Faulty(2, false), Map("ORDERS"));
            Assert.Equal(new[] { "1" }, Sql("select EXT_ID from ORDERS"));
        }

        [Fact]
        public void AMapWithoutSourceIdsOrAReplyWithTheWrongNumberOfReferencesEndsTheUpload()
        {
            Sql("insert into ORDERS (ORDER_NO, PRODUCT_ID, QUANTITY) values ('E-1', 2, 1)");
            Call(Client, "ConfigDownload", Server);

            // The reply holds 0 references for 1 uploaded row, so the upload fails and EXT_ID
            // stays empty.
            Assert.Contains("received 0 references back", Assert.Throws<Exception>(() => Sync(Faulty(0, true), Map("ORDERS"))).Message);
            Assert.Equal(new[] { "" }, Sql("select EXT_ID from ORDERS"));

            Map("ORDERS").ClientSourceTableIds.Clear();
            // Without source ids the map has no upload key, and the sync throws.
            Assert.Contains("No UploadKey", Assert.Throws<Exception>(() => Sync(null, Map("ORDERS"))).Message);
        }

        private ISyncService Faulty(int timeouts, bool dropReferences) => (ISyncService) new FaultyServer(Server, timeouts, dropReferences).GetTransparentProxy();

        // The stand-in behind a proxy whose WriteData times out a number of times, or loses the references of its reply.
        private class FaultyServer : RealProxy
        {
            private readonly ISyncService _server;
            private readonly bool _dropReferences;
            /// <summary>
            /// Because of the post-decrement, the first N WriteData calls fail and later ones reach
            /// the server. Other methods never touch the counter.
            /// </summary>
            private int _timeouts;

            public FaultyServer(ISyncService server, int timeouts, bool dropReferences) : base(typeof(ISyncService))
            {
                _server = server;
                _timeouts = timeouts;
                _dropReferences = dropReferences;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage) msg;
                if (call.MethodName == nameof(ISyncService.WriteData) && _timeouts-- > 0)
                {
                    return new ReturnMessage(new TimeoutException(), call);
                }

                // Calls that don't time out are forwarded by reflection to the wrapped server.
                var result = call.MethodBase.Invoke(_server, call.Args);
                if (result is WriteResponse response && _dropReferences)
                {
                    // Clears the server's own response object before it is returned, so the client
                    // sees zero references.
                    response.References.Clear();
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
