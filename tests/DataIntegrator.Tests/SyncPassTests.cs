/*
 * Runs the service's whole sync pass, Program.RunSync, against the SQL process seeded by StandIns
 * and the API process. Each test then checks the API's stored records, read through
 * ApiTests.State, the tracking rows in FIDESYNC and the local log file. Every test resets both
 * processes in its constructor, so each starts on a freshly seeded catalog and an empty API.
 * FirstRun performs the initial pass that the later checks build on. Each test body is handed to
 * EntryDomain.Run rather than run inline.
 */
using System;
using System.IO;
using System.Linq;
using DataIntegratorShared;
using DrameZa;
using Ralvira.Data;
using Xunit;

namespace DataIntegrator.Tests
{
    /// <summary>
    /// The service's pass (Program.RunSync) between the two stand-ins, run with the test program as
    /// the entry assembly, as the service is.
    /// </summary>
    [Collection("stand-ins")]
    public class SyncPassTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so resetting here gives every test fresh
        /// processes.
        /// </summary>
        public SyncPassTests(StandIns standIns) => standIns.Reset();

        private static CompanyMeta FirstRun()
        {
            var company = StandIns.Company();
            // SyncAllFirstRun makes the pass send every record, and local logging is switched on
            // so failures can be read back from the log file. That file is deleted first, so it
            // holds only this pass's lines.
            company.SyncAllFirstRun = true;
            company.LogToLocalFile = true;
            company.VendorClassExclusionList = new() { "EMPLOYEE" };
            File.Delete(UtilityManager.LogFilePath(company));
            // Wait blocks until the async pass finishes; RunSync updates the CompanyMeta it was
            // given, and later assertions read those changes.
            Program.RunSync(company).Wait();
            return company;
        }

        private static DatabaseController Db(CompanyMeta company) => new DatabaseController("sa", StandIns.SqlPassword, company.DB.Source, "TWO", company);

        /// <summary>
        /// Returns the sorted TableKey values that FIDESYNC holds for one table name, showing which
        /// records the pass tracked.
        /// </summary>
        private static string[] Tracked(CompanyMeta company, string table) =>
            Db(company).DumpTable($"SELECT TableKey FROM FIDESYNC WHERE TableName = '{table}' ORDER BY TableKey").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();

        [Fact]
        public void AFirstPassSendsEverythingAndMarksTheRefusedVendor() => EntryDomain.Run(FirstPass);

        private static void FirstPass()
        {
            var company = FirstRun();
            // The pass clears SyncAllFirstRun and stamps LastVersionSync, and the API receives
            // exactly one LogInfo entry whose AdditionalInfo JSON carries the version.
            Assert.False(company.SyncAllFirstRun);
            Assert.NotEqual(DateTime.MinValue, company.LastVersionSync);
            Assert.Equal("18.5.1632", (string)Newtonsoft.Json.Linq.JObject.Parse((string)ApiTests.State("LogInfo").Single()["AdditionalInfo"])["GP Version"]);

            Assert.Equal(5, ApiTests.State("Terms").Count());
            var ace = ApiTests.State("Vendors")["ACETRAVE0001"];
            Assert.Equal("Chicago", (string)ace["AddressInfo"]["City"]);
            Assert.Equal("REMIT TO", (string)ace["AdditionalAddresses"].Single()["AddressCode"]);
            Assert.Equal(7, ApiTests.State("Vendors")["ADVANCED0001"]["DefaultGLs"].Count());
            Assert.Equal(new[] { "000-1100-00", "000-2100-00", "000-6300-00", "000-6400-00", "000-6500-00", "000-6600-00" },
                ApiTests.State("ChartOfAccounts").Select(p => ((Newtonsoft.Json.Linq.JProperty)p).Name));
            // NONAME0001 is tracked along with the accepted vendors, even though the API refused
            // it.
            Assert.Equal(new[] { "ACETRAVE0001", "ADVANCED0001", "NONAME0001", "OREILLY0001" }, Tracked(company, "Vendor"));
            Assert.Equal(5, Tracked(company, "Terms").Length);
            Assert.Equal(6, Tracked(company, "GL").Length);

            // The vendor without a name is refused, marked failed and reported; the pass goes on.
            Assert.Null(ApiTests.State("Vendors")["NONAME0001"]);
            // The refused record's tracking row gets FAILED_COUNT 1 and a FAILED_ATTEMPT time.
            var failed = Db(company).DumpTable("SELECT FAILED_COUNT, FAILED_ATTEMPT FROM FIDESYNC WHERE TableKey = 'NONAME0001'").Rows[0];
            Assert.Equal(1, failed["FAILED_COUNT"]);
            Assert.IsType<DateTime>(failed["FAILED_ATTEMPT"]);
            Assert.Contains("Vendors needs VendorNumber and CompanyName", (string)ApiTests.State("LogError").Single()["StackTrace"]);
            Assert.Contains("NONAME0001: Bad Request", File.ReadAllText(UtilityManager.LogFilePath(company)));
        }

        [Fact]
        public void LaterPassesSendOnlyChangesDeletionsAndDeactivations() => EntryDomain.Run(LaterPasses);

        private static void LaterPasses()
        {
            var company = FirstRun();
            // A second pass with nothing changed leaves the API state file exactly the same, so
            // unchanged records are not sent again.
            var state = File.ReadAllText(StandIns.ApiState);
            Program.RunSync(company).Wait();
            Assert.Equal(state, File.ReadAllText(StandIns.ApiState));

            // GETUTCDATE() + 0.001 adds a thousandth of a day, about 86 seconds, so the edited
            // vendor counts as newer than its last sync.
            StandIns.Exec("UPDATE PM00200 SET VENDNAME = 'Advanced Office Systems Ltd', DEX_ROW_TS = GETUTCDATE() + 0.001 WHERE VENDORID = 'ADVANCED0001'");
            // Deleting a terms row removes it from the API and from FIDESYNC on the next pass.
            StandIns.Exec("DELETE FROM SY03300 WHERE PYMTRMID = '2% 10/Net 30'");
            // The account set inactive here is the one then missing from ChartOfAccounts.
            StandIns.Exec("UPDATE GL00100 SET ACTIVE = 0 WHERE ACTINDX = 6");
            Program.RunSync(company).Wait();
            Assert.Equal("Advanced Office Systems Ltd", (string)ApiTests.State("Vendors")["ADVANCED0001"]["CompanyName"]);
            Assert.Null(ApiTests.State("Terms")["2% 10/Net 30"]);
            Assert.DoesNotContain("2% 10/Net 30", Tracked(company, "Terms"));
            Assert.Null(ApiTests.State("ChartOfAccounts")["000-6400-00"]);
        }

        [Fact]
        public void TheAccountsPreferencesResetTheSyncAndStopTheGLs() => EntryDomain.Run(Preferences);

        private static void Preferences()
        {
            var company = FirstRun();
            var api = new RalviraServiceController(company);
            // Both preferences are sent to the API, and the next RunSync picks them up into the
            // CompanyMeta.
            api.UpdateSyncSetting(new Property { Type = PropertyType.ResetSync, Value = "true" }).Wait();
            api.UpdateSyncSetting(new Property { Type = PropertyType.SyncAccountingGLs, Value = "false" }).Wait();
            // Moving every LAST_SYNC a day ahead lets the count below tell whether any old row
            // survived. Rows written by the next pass hold the current time, well under the
            // half-day threshold.
            StandIns.Exec("UPDATE FIDESYNC SET LAST_SYNC = GETUTCDATE() + 1");

            Program.RunSync(company).Wait();
            // A first run empties the tracking table and sends every record again, but no ledger account.
            Assert.Equal(0, Db(company).DumpTable("SELECT COUNT(1) FROM FIDESYNC WHERE LAST_SYNC > GETUTCDATE() + 0.5").Rows[0][0]);
            Assert.Empty(Tracked(company, "GL"));
            Assert.Equal(4, Tracked(company, "Vendor").Length);
            // The pass turns GLs off and clears the first-run flag, and ResetSync reads false
            // again on the API once the reset has run.
            Assert.False(company.SyncGLs);
            Assert.False(company.SyncAllFirstRun);
            Assert.Equal("false", api.GetSyncSettings().Result.Single(p => p.Type == PropertyType.ResetSync).Value);
        }
    }
}
