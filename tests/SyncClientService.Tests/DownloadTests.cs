/*
 * Checks downloads into the client database after one full cycle has run, including the
 * translation of server ids and foreign keys into local ones.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using NLog;
using NLog.Targets;
using SyncClientService.SyncService;
using Xunit;

namespace SyncClientService.Tests
{
    public class DownloadTests : SyncTest
    {
        public DownloadTests()
        {
            // A local row first, so that local ids differ from the server's.
            Sql("insert into GROUPS (NAME) values ('Local')");
            Cycle();
        }

        [Fact]
        public void AFirstCycleFillsTheTablesPageByPageWithForeignKeysTranslated()
        {
            // The local row takes ID 1, so server groups 1 and 2 keep their ids in EXT_ID beside
            // local ids 2 and 3. PRODUCTS.GROUP_ID holds those local ids, PICTURE comes back as
            // hex, and a NULL shows as an empty last field.
            Assert.Equal(new[] { "1,,Local", "2,1,Tools", "3,2,Paint" }, Sql("select ID, EXT_ID, NAME from GROUPS order by ID"));
            Assert.Equal(
                new[] { "1,2,Hammer,12.5,89504E47", "2,2,Saw,20,", "3,3,Brush,3.75,FFD8FF00" },
                Sql("select EXT_ID, GROUP_ID, NAME, PRICE, PICTURE from PRODUCTS order by EXT_ID"));
        }

        [Fact]
        public void ChangedRowsAreUpdatedUnlessChangedLocallySinceTheCycleBeganAndUnchangedOnesLeftAlone()
        {
            var log = new MemoryTarget { Layout = "${message}" };
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(log));
            // Writing all three products again stamps each with a new MODIFIED time. Product 1
            // keeps its values, product 2 gets price 21 and server group 2, and product 3 gets the
            // name Roller.
            Server.WriteData(new WriteRequest
            {
                TableName = "PRODUCTS",
                IdColumn = "ID",
                Columns = new List<string> { "ID", "GROUP_ID", "NAME", "PRICE", "PICTURE" },
                ColumnIsUnique = Enumerable.Repeat(false, 5).ToList(),
                Data = new List<List<string>>
                {
                    new List<string> { "1", "1", "Hammer", "12.5", "89504E47" },
                    new List<string> { "2", "2", "Saw", "21", null },
                    new List<string> { "3", "2", "Roller", "3.75", "FFD8FF00" }
                },
                User = ConfigurationManager.AppSettings["User"],
                Password = ConfigurationManager.AppSettings["Password"]
            });

            Call(Client, "ConfigDownload", Server);
            // This local edit comes after ConfigDownload and before the download. The expected row
            // keeps Brush and 4, so the server's Roller is not applied to it.
            Sql("update PRODUCTS set PRICE = 4 where EXT_ID = 3");
            Sync(null, Map("PRODUCTS"));

            Assert.Equal(new[] { "1,2,Hammer,12.5", "2,3,Saw,21", "3,3,Brush,4" }, Sql("select EXT_ID, GROUP_ID, NAME, PRICE from PRODUCTS order by EXT_ID"));
            // Product 1 came back with unchanged values, so no update is logged for it.
            Assert.DoesNotContain("Record 1 updated in table PRODUCTS", log.Logs);
        }
    }
}
