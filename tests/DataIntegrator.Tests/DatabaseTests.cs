using System;
using System.Data;
using System.Linq;
using DataIntegratorShared;
using DrameZa;
using Ralvira.Data;
using Xunit;

namespace DataIntegrator.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>
    /// DatabaseController and DataHelper against the SQL Server stand-in and its seed.
    /// </summary>
    [Collection("stand-ins")]
    public class DatabaseTests
    {
        /// <summary>
        /// A fresh CompanyMeta per test instance, because tests flip its flags and clear its Info.
        /// </summary>
        private readonly CompanyMeta _company = StandIns.Company();
        private readonly DatabaseController _db;

        public DatabaseTests(StandIns standIns)
        {
            // The reset runs before the controller is built, so nothing left by an earlier test is
            // visible.
            standIns.Reset();
            _db = new DatabaseController("sa", StandIns.SqlPassword, _company.DB.Source, "TWO", _company);
        }

        /// <summary>
        /// lastDexRow defaults to 0, which lists from the start. The paging test passes 2 and
        /// expects only the vendors after that point.
        /// </summary>
        private string[] VendorNumbers(int lastDexRow = 0) => _db.Get_VendorsList(_company, lastDexRow).Select(v => v.VendorNumber).ToArray();

        /// <summary>
        /// A first run that tracks everything it finds, after which runs are incremental.
        /// </summary>
        private void TrackAll()
        {
            // Passing true empties the tracking table first, as the test at 516 shows, so only
            // what this method records is tracked.
            _db.EnsureFidesyncTableExists(true);
            // With SyncAllFirstRun set, listings return every row whether tracked or not. Each one
            // is then recorded. Clearing the flag afterwards makes later listings incremental.
            _company.SyncAllFirstRun = true;
            foreach (var v in _db.Get_VendorsList(_company)) _db.UpdateSyncTime("Vendor", v.VendorNumber);
            // GL accounts are tracked by ExternalID, vendors by vendor number.
            foreach (var gl in _db.Get_GLs(true)) _db.UpdateSyncTime("GL", gl.ExternalID);
            _company.SyncAllFirstRun = false;
        }

        [Fact]
        public async System.Threading.Tasks.Task VerifyConnectionOpensOnlyWithTheRightPassword()
        {
            Assert.True(await _db.VerifyConnection());
            Assert.False(await new DatabaseController("sa", "wrong", _company.DB.Source, "TWO", _company).VerifyConnection());
        }

        [Fact]
        public void TrackingTableIsMadeAndAFirstRunEmptiesIt()
        {
            _db.EnsureFidesyncTableExists();
            Assert.True(_db.UpdateSyncTime("Terms", "Net 30"));
            // Without the argument, an existing table and its rows are kept, so the count stays at
            // 1.
            _db.EnsureFidesyncTableExists();
            Assert.Equal(1, _db.DumpTable("SELECT COUNT(1) AS n FROM FIDESYNC").Rows[0]["n"]);
            _db.EnsureFidesyncTableExists(true);
            Assert.Equal(0, _db.DumpTable("SELECT COUNT(1) AS n FROM FIDESYNC").Rows[0]["n"]);
        }

        [Fact]
        public void FirstRunVendorsCarryAddressesEmailAndAccounts()
        {
            _company.SyncAllFirstRun = true;
            // The column check must come before the listing. It records whether the address
            // INACTIVE column exists, and the inactive OLD OFFICE address is only filtered out
            // once that is known.
            _db.CheckForMissingColumns(_company);
            var vendors = _db.Get_VendorsList(_company);
            Assert.Equal(new[] { "ACETRAVE0001", "ADVANCED0001", "EMPLOYEE0001", "NONAME0001", "OREILLY0001" }, vendors.Select(v => v.VendorNumber));

            var ace = vendors[0];
            Assert.Equal("A Travel Company", ace.CompanyName);
            Assert.Equal("Net 30", ace.DefaultTerms);
            Assert.True(ace.Enabled);
            Assert.Equal("Chicago", ace.AddressInfo.City);
            Assert.Equal("billing@atravel.example", ace.Email);
            Assert.Equal(new[] { "AC-1001" }, ace.AccountNumbers);
            // The inactive OLD OFFICE address stays out once the INACTIVE column is known.
            Assert.Equal(new[] { "REMIT TO" }, ace.AdditionalAddresses.Select(a => a.AddressCode));
            Assert.Equal(new[] { "000-6200-00", "000-6100-00", "000-6300-00", "000-6400-00", "000-6500-00" }, ace.DefaultGLs.Select(g => g.FullGLCode));

            var advanced = vendors[1];
            Assert.Null(advanced.AdditionalAddresses);
            // ADVANCED0001 has two extra accounts. They follow the five default GLs and are typed
            // as expense.
            Assert.Equal(2, advanced.ExtraGLsCount);
            Assert.Equal(new[] { "000-6600-00", "000-6200-00" }, advanced.DefaultGLs.Skip(5).Select(g => g.FullGLCode));
            Assert.All(advanced.DefaultGLs.Skip(5), g => Assert.Equal(GLType.Expense, g.GLTypeID));

            // Clearing Info makes the controller forget the column check, so ACETRAVE0001's
            // inactive address returns and the count becomes 2.
            _company.Info.Clear();
            Assert.Equal(2, _db.Get_VendorsList(_company).Single(v => v.VendorNumber == "ACETRAVE0001").AdditionalAddresses.Count);
        }

        [Fact]
        public void VendorFiltersFollowClassesTemporaryVendorsAndPaging()
        {
            _db.EnsureFidesyncTableExists();
            _company.SyncAllFirstRun = true;
            _company.SyncTemporaryVendors = true;
            // The exclusion list also holds a blank entry and a name with an apostrophe. The
            // EMPLOYEE class must still be filtered out alongside them.
            _company.VendorClassExclusionList = new() { "EMPLOYEE", " ", "O'Neil" };
            // On a first run, TEMPWORK0001 stays out even with SyncTemporaryVendors on. On an
            // incremental run it is listed only while that flag is on.
            Assert.DoesNotContain("TEMPWORK0001", VendorNumbers());
            Assert.DoesNotContain("EMPLOYEE0001", VendorNumbers());
            Assert.Equal(new[] { "NONAME0001", "OREILLY0001" }, VendorNumbers(2));

            _company.SyncAllFirstRun = false;
            Assert.Contains("TEMPWORK0001", VendorNumbers());
            _company.SyncTemporaryVendors = false;
            Assert.DoesNotContain("TEMPWORK0001", VendorNumbers());
        }

        [Fact]
        public void IncrementalRunsPickNewChangedAndDeactivatedRecordsOnly()
        {
            // Right after everything is tracked, neither vendors nor GLs have anything new to
            // report.
            TrackAll();
            Assert.Empty(VendorNumbers());
            Assert.Empty(_db.Get_GLs(false));

            // In SQL Server date arithmetic, adding 0.001 moves the timestamp a thousandth of a
            // day later, about 86 seconds, which is past the sync times TrackAll recorded.
            StandIns.Exec("UPDATE PM00200 SET VENDSTTS = 2, DEX_ROW_TS = GETUTCDATE() + 0.001 WHERE VENDORID IN ('ACETRAVE0001', 'ASSOCIAT0001')");
            StandIns.Exec("UPDATE PM00300 SET CITY = 'Houston', DEX_ROW_TS = GETUTCDATE() + 0.001 WHERE VENDORID = 'OREILLY0001'");
            // Account 5 is deactivated without touching DEX_ROW_TS, yet it is expected back below
            // with Active false. Account 4 is activated and timestamped, so it comes back too.
            StandIns.Exec("UPDATE GL00100 SET ACTIVE = 0 WHERE ACTINDX = 5");
            StandIns.Exec("UPDATE GL00100 SET ACTIVE = 1, DEX_ROW_TS = GETUTCDATE() + 0.001 WHERE ACTINDX = 4");
            // A tracked vendor that went inactive comes back; the untracked inactive one does not.
            Assert.Equal(new[] { "ACETRAVE0001", "OREILLY0001" }, VendorNumbers());
            var gls = _db.Get_GLs(false);
            Assert.Equal(new[] { "4", "5" }, gls.Select(g => g.ExternalID));
            Assert.False(gls[1].Active);
        }

        [Fact]
        public void GLsNeedTheSyncBitAndAreTypedByPostingType()
        {
            var gls = _db.Get_GLs(true);
            // Only accounts 1, 2, 5, 6, 7 and 8 come back, the ones the seed marks for syncing.
            Assert.Equal(new[] { "1", "2", "5", "6", "7", "8" }, gls.Select(g => g.ExternalID));
            Assert.Equal("Accounts Payable", gls[1].FriendlyName);
            Assert.Equal("000-2100-00", gls[1].FullGLCode);
            // The posting type decides, not the account type: cash and payables are balance sheet.
            Assert.Equal(new[] { "1", "2" }, gls.Where(g => g.Type == GLType.BalanceSheet).Select(g => g.ExternalID));
            // The second argument works as a starting point: with 6, only accounts 7 and 8 follow.
            Assert.Equal(new[] { "7", "8" }, _db.Get_GLs(true, 6).Select(g => g.ExternalID));
        }

        [Fact]
        public void TermsMapDueAndDiscountTypes()
        {
            var terms = _db.Get_Terms(true).ToDictionary(t => t.Description);
            Assert.Equal(5, terms.Count);
            Assert.Null(terms["Net 30"].DiscountTypeID);
            Assert.Equal(30, terms["Net 30"].DueDateDays);
            Assert.Equal(2m, terms["2% 10/Net 30"].DiscountPercentage);
            Assert.Equal((byte)1, terms["2% 10/Net 30"].DiscountTypeID);
            Assert.Equal(5m, terms["$5 Off Net 15"].DiscountAmount);
            Assert.Equal((byte)2, terms["EOM"].DueTypeID);
        }

        [Fact]
        public void DeletedTermsAreTrackedTermsMissingFromTheSource()
        {
            _db.EnsureFidesyncTableExists(true);
            // "Retired" is tracked but has no term in the source. That absence is what marks it
            // deleted, while Net 30 still exists and is not listed.
            _db.UpdateSyncTime("Terms", "Net 30");
            _db.UpdateSyncTime("Terms", "Retired");
            Assert.Equal(new[] { "Retired" }, _db.Get_Deleted_Terms().Select(t => t.Description));
            // Gives true when a tracking row was removed and false when none matched, as the
            // second call shows.
            Assert.True(_db.DeleteFromSyncTable("Terms", "Retired"));
            Assert.False(_db.DeleteFromSyncTable("Terms", "Retired"));
            Assert.Empty(_db.Get_Deleted_Terms());
        }

        [Fact]
        public void VersionsAndColumnsFillTheCompanyInfo()
        {
            _db.Get_Versions(_company);
            _db.CheckForMissingColumns(_company);
            Assert.Equal("3.1.4", _company.Info["Ralvira Module Version"]);
            Assert.Equal("18.5.1632", _company.Info["GP Version"]);
            Assert.Equal("Fabrikam, Inc.", _company.Info["GP Company Name"]);
            Assert.Equal("True", _company.Info["VendorAddressInactiveColumnExists"]);
        }

        [Fact]
        public void FailedRowsWaitForTheirDelayAndTheCountStopsAtEight()
        {
            TrackAll();
            // Passing false records a failure. The vendor is then held back until its retry delay
            // has passed.
            Assert.True(_db.UpdateSyncTime("Vendor", "ADVANCED0001", false));
            Assert.Empty(VendorNumbers());
            // Moving the failure back 0.03 of a day, about 43 minutes, is expected to exceed the
            // delay after a single failure.
            StandIns.Exec("UPDATE FIDESYNC SET FAILED_ATTEMPT = GETUTCDATE() - 0.03 WHERE TableKey = 'ADVANCED0001'");
            Assert.Equal(new[] { "ADVANCED0001" }, VendorNumbers());

            // With the earlier failure this makes ten in a row, but FAILED_COUNT stops at 8 and
            // the failure time is still set.
            for (int i = 0; i < 9; i++) _db.UpdateSyncTime("Vendor", "ADVANCED0001", false);
            var row = _db.DumpTable("SELECT FAILED_COUNT, FAILED_ATTEMPT FROM FIDESYNC WHERE TableKey = 'ADVANCED0001'").Rows[0];
            Assert.Equal(8, row["FAILED_COUNT"]);
            Assert.IsType<DateTime>(row["FAILED_ATTEMPT"]);
            // A successful sync sets the failure count back to 0.
            Assert.True(_db.UpdateSyncTime("Vendor", "ADVANCED0001"));
            Assert.Equal(0, _db.DumpTable("SELECT FAILED_COUNT FROM FIDESYNC WHERE TableKey = 'ADVANCED0001'").Rows[0][0]);
            // A null key is refused with false.
            Assert.False(_db.UpdateSyncTime("Vendor", null));
        }

        [Fact]
        public void CatalogsAreListedFromTheServer()
        {
            var catalogs = new DataHelper().GetCatalogs(_company.DB.Source, "sa", StandIns.SqlPassword);
            // The catalogs come back in the order master, DYNAMICS, TWO, under the column
            // database_name.
            Assert.Equal(new[] { "master", "DYNAMICS", "TWO" }, catalogs.Rows.Cast<DataRow>().Select(r => r["database_name"]));
            // A wrong password throws here, while VerifyConnection above gives false.
            Assert.ThrowsAny<Exception>(() => new DataHelper().GetCatalogs(_company.DB.Source, "sa", "wrong"));
        }
    }
}
