/*
 * Reads vendors, ledger accounts and payment terms from a SQL Server database and keeps per-record
 * sync state in a FIDESYNC table. DatabaseController holds the login details and makes a fresh
 * connection for each call. Every query that returns rows goes through DumpTable, and the main
 * ones get their SQL from BuildQuery, which joins FIDESYNC to pick new, changed or retry-due rows
 * in pages of 100 ordered by DEX_ROW_ID. Incremental (non-first-run) queries reference FIDESYNC,
 * so EnsureFidesyncTableExists has to run first. Callers then record each outcome with
 * UpdateSyncTime or DeleteFromSyncTable, which decides what later pages select.
 * CheckForMissingColumns stores a flag in the company's Info dictionary, and Get_VendorsList reads
 * that flag later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using DataIntegratorShared;
using Ralvira.Data;

namespace DrameZa
{
    public class VendorSync : Vendor
    {
        /// <summary>
        /// Holds the raw VENDSTTS value. Enabled is set true only when that value is "1", so codes
        /// 2 and 3 both come through as disabled but stay distinguishable here.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// The count of PM00203 rows with DISTTYPE 6 for this vendor. When it is above zero,
        /// Get_VendorsList runs one more query to append those accounts.
        /// </summary>
        public int ExtraGLsCount { get; set; }
        /// <summary>
        /// The source row id. BuildQuery's paged queries keep only DEX_ROW_ID &gt; lastDexRow, so
        /// the largest id in one page can be passed back to fetch the next page.
        /// </summary>
        public int Dex_Row_ID { get; set; }
    }

    public class GLSync : GLCode
    {
        /// <summary>
        /// The source row id of the ledger account, used the same way as VendorSync.Dex_Row_ID to
        /// page through Get_GLs.
        /// </summary>
        public int Dex_Row_ID { get; set; }
    }

    /// <summary>
    /// Each instance is bound to one database and one CompanyMeta. The company is used for log
    /// output, and Get_Versions also uses it for the catalog name.
    /// </summary>
    public class DatabaseController
    {
        private static readonly string NL = System.Environment.NewLine;

        /// <summary>
        /// BuildQuery joins through this field, but the other methods spell FIDESYNC literally, so
        /// this value and those strings must stay equal.
        /// </summary>
        public static readonly string
            RalviraSyncInfoTableName = "FIDESYNC";
        /// <summary>
        /// These table names are spliced directly into SQL text, not passed as parameters.
        /// </summary>
        public static readonly string VendorInformationTableName = "PM00200";
        public static readonly string VendorAddressTableName = "PM00300";
        public static readonly string VendorEmailTableName = "SY01200";
        public static readonly string GLTableName = "GL00100";
        public static readonly string GLCodeStringTableName = "GL00105";
        /// <summary>
        /// Rows here with DISTTYPE 6 supply the extra purchasing accounts counted into
        /// ExtraGLsCount.
        /// </summary>
        public static readonly string VendorExtraGLsTableName = "PM00203";
        public static readonly string TermTableName = "SY03300";
        public string UserID { get; private set; }
        private string Password { get; set; }
        public string DataSource { get; private set; }
        public string InitialCatalog { get; private set; }
        public CompanyMeta Company { get; private set; }

        /// <summary>
        /// A new builder is made on every access from the values stored by the constructor.
        /// </summary>
        private SqlConnectionStringBuilder ConnectionString => new SqlConnectionStringBuilder()
        {
            UserID = UserID,
            Password = Password,
            DataSource = DataSource,
            InitialCatalog = InitialCatalog
        };
        /// <summary>
        /// Returns a new, unopened SqlConnection on every read, so each method opens and disposes
        /// its own connection. ADO.NET pooling reuses the physical connection underneath.
        /// </summary>
        private SqlConnection Connection => new SqlConnection()
        {
            ConnectionString = ConnectionString.ToString()
        };

        /// <summary>
        /// Only stores the values. Nothing connects until a method runs, so bad credentials first
        /// show up in VerifyConnection or in the first query.
        /// </summary>
        public DatabaseController(String usr, String pwd, String ds, String ic, CompanyMeta c)
        {
            UserID = usr;
            Password = pwd;
            DataSource = ds;
            InitialCatalog = ic;
            Company = c;
        }

        /// <summary>
        /// Opens the connection synchronously and awaits only the error logging. It returns false
        /// instead of throwing, after writing the message to the file log and passing the exception
        /// to LogError.
        /// </summary>
        public async Task<bool> VerifyConnection()
        {
            bool connected = false;
            try
            {
                using (SqlConnection sqlConn = Connection)
                {
                    sqlConn.Open();
                    connected = true;
                }
            }
            catch (Exception ex)
            {
                UtilityManager.WriteToFile("VERIFY-CONN ERROR: " + ex.Message, Company);
                await UtilityManager.LogError(ex, Company);
            }
            return connected;
        }

        /// <summary>
        /// Runs the query text exactly as given and returns every row. Exceptions propagate to the
        /// caller, and Get_Versions and CheckForMissingColumns rely on that to detect a missing
        /// table or column. There are no parameters, so callers must escape any value they embed
        /// with SafeString.
        /// </summary>
        public DataTable DumpTable(String query)
        {
            DataTable dataTable = new DataTable();

            using (SqlConnection sqlConn = Connection)
            {
                SqlCommand sqlCmd = new SqlCommand(query, sqlConn);
                sqlConn.Open();

                SqlDataAdapter da = new SqlDataAdapter(sqlCmd);
                da.Fill(dataTable);

                sqlConn.Close();
                da.Dispose();
            }

            return dataTable;
        }

        /// <summary>
        /// Assembles SELECT TOP, the column list and FROM clause, the FIDESYNC join and the
        /// WHERE/ORDER BY text. For example, Get_Terms passes firstRun true, limit 0 and empty
        /// custom parts. Every optional piece is then empty, innerWhere collapses from "WHERE" plus
        /// spaces down to "", and the result is just "SELECT v.* FROM SY03300 AS v" with extra
        /// spaces.
        /// </summary>
        private static String BuildQuery(String gpTableName, Boolean firstRun, String syncTableName, String syncTableKey, int lastDexRow = 0, int limitToRowCount = 0, String customWhere = "", String customQuery="", bool hasDexRowTS = true, String customTableSync = "")
        {
            // Paging exists only when limitToRowCount is above zero. Unpaged calls ignore
            // lastDexRow completely.
            String topPattern = limitToRowCount > 0 ? $" TOP {limitToRowCount} " : "";
            // Starts with " AND" because it is appended inside the WHERE text, ahead of ORDER BY.
            // On incremental runs the CASE gives untracked rows (and rows whose FAILED_ATTEMPT
            // equals 0) rank 1. Every other tracked row gets rank 2, so within the 100-row page
            // untracked rows sort ahead of tracked ones.
            String ORDER = (limitToRowCount > 0) ? $" AND v.DEX_ROW_ID > {lastDexRow} " +
                                                   $" ORDER BY " + (firstRun ? "" : "CASE WHEN f.ID IS NULL OR f.FAILED_ATTEMPT = 0 THEN 1 ELSE 2 END ASC,") + " v.DEX_ROW_ID ASC" : "";
            // This is a LEFT JOIN, so untracked rows survive with f.ID NULL. Keys are compared
            // after RTRIM on both sides, so trailing padding in the source key does not break the
            // match.
            String FIDESYNCED_QUERY = (!firstRun) ? ($" LEFT JOIN {RalviraSyncInfoTableName} AS f " +
                                                     $"ON f.TableName = '{syncTableName}' AND RTRIM(f.TableKey) = RTRIM(v.{syncTableKey}) ") : "";
            // A row is picked when it has no tracking record, or it changed after LAST_SYNC, or
            // its retry delay has passed. The delay is 0.01 day times 2^FAILED_COUNT; with
            // FAILED_COUNT capped at 8 that runs from about 14 minutes (count 0) up to 2.56 days
            // (count 8). For ledger accounts, untracked rows must be active, while tracked ones
            // that went inactive are picked so their deletion is sent.
            String IF_FIDESYNCED_QUERY = !firstRun ? (
                $" AND ((f.ID IS NULL {(gpTableName == GLTableName ? "AND v.ACTIVE = 1" : "")}) OR " + 
                $"(f.ID IS NOT NULL AND (f.LAST_SYNC < v.{(hasDexRowTS ? "DEX_ROW_TS" : "MODIFDT")} " + 
                customTableSync + 
                $" OR (f.FAILED_ATTEMPT IS NOT NULL AND f.FAILED_ATTEMPT + .01*POWER(2, f.FAILED_COUNT) < GETUTCDATE() ) {(gpTableName == GLTableName ? " OR v.ACTIVE = 0" : "")}" + 
                $"))) ") : "";

            // A customQuery must supply its own column list and FROM clause. The paging and sync
            // pieces refer to alias v, so a query that uses another alias (as the vendor address
            // query does) must be run with firstRun true and limit 0, leaving no v. references.
            String queryFieldList = string.IsNullOrWhiteSpace(customQuery) ? " v.* FROM " + gpTableName + " AS v " : customQuery;

            // Callers write customWhere starting with " AND". For example, " AND (VENDSTTS IN (1)
            // ) " first gives "WHERE  AND (...", the space collapse turns it into "WHERE AND
            // (...", and the Replace leaves "WHERE (...".
            String innerWhere = $"WHERE {customWhere ?? ""} {IF_FIDESYNCED_QUERY} {ORDER}";
            // Collapses every run of two or more spaces anywhere in the clause, including inside
            // quoted literals taken from customWhere.
            var rgx = new Regex("[ ]{2,}", RegexOptions.None);
            innerWhere = rgx.Replace(innerWhere, " ").Replace("WHERE AND", "WHERE").Trim();
            // When no condition is left, the bare keyword is dropped so the SELECT stays valid.
            innerWhere = (innerWhere == "WHERE") ? "" : innerWhere;

            return $"SELECT {topPattern} {queryFieldList} {FIDESYNCED_QUERY} {innerWhere}";
        }

        /// <summary>
        /// Creates FIDESYNC if it is absent, then adds FAILED_ATTEMPT and FAILED_COUNT to an older
        /// table that lacks them, so it can be run repeatedly. With firstRun it also deletes every
        /// tracking row, so later incremental queries treat every record as untracked. Errors
        /// propagate.
        /// </summary>
        public void EnsureFidesyncTableExists(bool firstRun = false)
        {
            UtilityManager.WriteToFile("Checking Fidesync table exists.", Company);
            using (SqlConnection sqlConn = Connection)
            {
                SqlCommand sqlCmd = new SqlCommand("IF OBJECT_ID(N'dbo.FIDESYNC', N'U') IS NULL CREATE TABLE FIDESYNC( ID INT IDENTITY PRIMARY KEY, TableName NVARCHAR(50) NOT NULL, TableKey NVARCHAR(50) NOT NULL, LAST_SYNC DATETIME NOT NULL,FAILED_ATTEMPT DATETIME,FAILED_COUNT INT NOT NULL DEFAULT 0) " +
                    " IF NOT EXISTS (SELECT * FROM sys.columns WHERE  object_id = OBJECT_ID(N'[dbo].[FIDESYNC]') AND name = 'FAILED_ATTEMPT') " +
                    " ALTER TABLE dbo.FIDESYNC ADD FAILED_ATTEMPT DATETIME " +
                    " IF NOT EXISTS(SELECT * FROM sys.columns WHERE  object_id = OBJECT_ID(N'[dbo].[FIDESYNC]') AND name = 'FAILED_COUNT') " +
                    " ALTER TABLE dbo.FIDESYNC ADD FAILED_COUNT INT NOT NULL DEFAULT 0 ;" +
                    (firstRun ? " DELETE FROM FIDESYNC; " : ""), sqlConn);
                sqlConn.Open();
                sqlCmd.ExecuteNonQuery();
                sqlCmd.Dispose();
                sqlConn.Close();
            }
            UtilityManager.WriteToFile("Fidesync table should now exist.", Company);
        }

        /// <summary>
        /// Builds one page of vendors in three stages. First one paged query fetches at most 100
        /// vendors with their primary address, email, five default account strings and
        /// extra-account count. Then one query runs per vendor that has extra accounts, and then
        /// one per vendor for its other addresses. A full page can therefore cost up to 1 + 100 +
        /// 100 = 201 queries.
        /// </summary>
        public List<VendorSync> Get_VendorsList(CompanyMeta c, int lastDexRow = 0)
        {
            bool fr = c.SyncAllFirstRun;
            // All joins are LEFT, so a vendor with no address, email or account still returns.
            // Missing values come back as DBNull, and ToString turns them into empty strings.
            String custQ = $" v.VENDNAME, v.VENDORID, v.VNDCHKNM, v.PYMTRMID, v.VENDSTTS, v.VNDCLSID, v.DEX_ROW_ID, " +
                           $"va.ADRSCODE, va.ADDRESS1, va.ADDRESS2, va.ADDRESS3, va.CITY, va.STATE, va.ZIPCODE, va.COUNTRY, va.PHNUMBR1, va.FAXNUMBR, " +
                           $"e.INET1, " +
                           $"purchasing.ACTNUMST AS purchasingGL, misc.ACTNUMST AS miscGL, freight.ACTNUMST AS freightGL, tax.ACTNUMST AS taxGL, trade.ACTNUMST AS tradeGL," +
                           $"ExtraGLs = (SELECT COUNT(1) FROM {VendorExtraGLsTableName} WHERE VENDORID = v.VENDORID AND DISTTYPE = 6), v.ACNMVNDR " +
                           $"FROM {VendorInformationTableName} AS v " +
                           $"LEFT JOIN {VendorAddressTableName} AS va " +
                           $"  ON v.VADCDTRO = va.ADRSCODE " +
                           $"  AND v.VENDORID = va.VENDORID " +
                           $"LEFT JOIN {VendorEmailTableName} AS e " +
                           $"  ON va.ADRSCODE = e.ADRSCODE " +
                           $"  AND va.VENDORID = e.Master_ID " +
                           $"  AND e.Master_Type = 'VEN' " +
                           $"LEFT JOIN {GLCodeStringTableName} AS purchasing ON v.PMPRCHIX = purchasing.ACTINDX " +
                           $"LEFT JOIN {GLCodeStringTableName} AS misc ON v.PMMSCHIX = misc.ACTINDX " +
                           $"LEFT JOIN {GLCodeStringTableName} AS freight ON v.PMFRTIDX = freight.ACTINDX " +
                           $"LEFT JOIN {GLCodeStringTableName} AS tax ON v.PMTAXIDX = tax.ACTINDX " +
                           $"LEFT JOIN {GLCodeStringTableName} AS trade ON v.PMTDSCIX = trade.ACTINDX ";
            // Status 2 rows are picked only when a tracking row already exists. The alias f exists
            // only on incremental runs, so this clause is left out on the first run.
            String inactiveVendors = (fr) ? "" : "OR (VENDSTTS = 2 AND f.ID IS NOT NULL)";
            // For example, an incremental run with SyncTemporaryVendors true gives " AND (VENDSTTS
            // IN (1,3) OR (VENDSTTS = 2 AND f.ID IS NOT NULL)) ". A first run gives " AND
            // (VENDSTTS IN (1) ) ".
            String GM_VENDOR_STATUS = $" AND (VENDSTTS IN (1{(fr || !c.SyncTemporaryVendors ? "" : ",3")}) {inactiveVendors}) ";
            if (c.VendorClassExclusionList != null && c.VendorClassExclusionList.Count > 0)
            {
                // Blank entries are dropped, which is why the count is checked again below. Quotes
                // are doubled, so the entries "A" and "B'C" become NOT IN ('A','B''C').
                var exclList = c.VendorClassExclusionList.Where(e => !string.IsNullOrWhiteSpace(e)).Select(v => SafeString(v)).ToList();
                if (exclList.Count > 0)
                {
                    GM_VENDOR_STATUS += " AND v.VNDCLSID NOT IN (" + string.Join(",", exclList.Select(e => "'" + e + "'")) + ") ";
                }
            }
            // Counts a tracked vendor as changed when any of its address rows has a DEX_ROW_TS
            // later than LAST_SYNC. BuildQuery adds this only on incremental runs.
            var addtlTableCheck = " OR EXISTS(SELECT 1 FROM " + VendorAddressTableName + " AS vaz WHERE v.VENDORID = vaz.VENDORID AND f.LAST_SYNC < vaz.DEX_ROW_TS) ";

            var ven_dt = DumpTable(BuildQuery(VendorInformationTableName, c.SyncAllFirstRun, "Vendor", "VENDORID", lastDexRow, 100, GM_VENDOR_STATUS, custQ, true, addtlTableCheck));

            List<VendorSync> gpVendors = new List<VendorSync>();
            foreach (DataRow row in ven_dt.Rows)
            {
                // int.Parse of VENDSTTS and DEX_ROW_ID throws on any value that is not an integer.
                // DefaultGLs always starts with these five entries in this fixed order, with an
                // empty FullGLCode where the vendor has no account set.
                gpVendors.Add(new VendorSync()
                {
                    CompanyName = row["VENDNAME"].ToString().Trim(),
                    VendorNumber = row["VENDORID"].ToString().Trim(),
                    PrintNameOnCheck = row["VNDCHKNM"].ToString().Trim(),
                    DefaultTerms = row["PYMTRMID"].ToString().Trim(),
                    Enabled = row["VENDSTTS"].ToString().Trim().Equals("1"),
                    Status = int.Parse(row["VENDSTTS"].ToString().Trim()),
                    ContactClass = row["VNDCLSID"].ToString().Trim(),
                    Dex_Row_ID = int.Parse(row["DEX_ROW_ID"].ToString().Trim()),
                    AddressCode = row["ADRSCODE"].ToString().Trim(),
                    AddressInfo = new Address
                    {
                        AddressCode = row["ADRSCODE"].ToString().Trim(),
                        Address1 = row["ADDRESS1"].ToString().Trim(),
                        Address2 = row["ADDRESS2"].ToString().Trim(),
                        Address3 = row["ADDRESS3"].ToString().Trim(),
                        City = row["CITY"].ToString().Trim(),
                        State = row["STATE"].ToString().Trim(),
                        Zip = row["ZIPCODE"].ToString().Trim(),
                        Country = row["COUNTRY"].ToString().Trim(),
                    },
                    PhoneNumber = row["PHNUMBR1"].ToString().Trim(),
                    FaxNumber = row["FAXNUMBR"].ToString().Trim(),
                    AccountNumbers = new List<string> { row["ACNMVNDR"].ToString().Trim() },
                    Email = row["INET1"].ToString().Trim(),
                    DefaultGLs = new List<VendorGLCode>() {
                        new VendorGLCode{FullGLCode = row["purchasingGL"].ToString().Trim(), GLTypeID = GLType.Expense},
                        new VendorGLCode{FullGLCode = row["miscGL"].ToString().Trim(), GLTypeID = GLType.Misc},
                        new VendorGLCode{FullGLCode = row["freightGL"].ToString().Trim(), GLTypeID = GLType.Freight},
                        new VendorGLCode{FullGLCode = row["taxGL"].ToString().Trim(), GLTypeID = GLType.Tax},
                        new VendorGLCode{FullGLCode = row["tradeGL"].ToString().Trim(), GLTypeID = GLType.Discount}
                    },
                    ExtraGLsCount = (int)row["ExtraGLs"],
                });
            }
            // Appends each extra account as an Expense code after the five defaults.
            foreach (var vendor in gpVendors.Where(v => v.ExtraGLsCount > 0))
            {
                // This reuses the variable as a plain WHERE clause with no leading AND. Calling
                // with firstRun true and limit 0 keeps the FIDESYNC join and paging out, and here
                // v aliases PM00203.
                GM_VENDOR_STATUS = $" VENDORID = '{SafeString(vendor.VendorNumber)}' AND DISTTYPE = 6 ";
                custQ = $" purchasing.ACTNUMST AS purchasingGL" + 
                        $" FROM {VendorExtraGLsTableName} AS v " + 
                        $" JOIN {GLCodeStringTableName} AS purchasing ON v.ACTINDX = purchasing.ACTINDX ";

                var vendor_extra_gls = DumpTable(BuildQuery(VendorExtraGLsTableName, true, "", "", 0, 0, GM_VENDOR_STATUS, custQ, true, ""));
                foreach (DataRow row in vendor_extra_gls.Rows)
                {
                    vendor.DefaultGLs.Add(new VendorGLCode
                    {
                        FullGLCode = row["purchasingGL"].ToString().Trim(),
                        GLTypeID = GLType.Expense
                    });
                }
            }
            // Runs for every vendor in the page and skips the primary address already loaded
            // above.
            foreach (var vendor in gpVendors)
            {
                custQ = $"va.ADRSCODE, va.ADDRESS1, va.ADDRESS2, va.ADDRESS3, va.CITY, va.STATE, va.ZIPCODE, va.COUNTRY, va.PHNUMBR1, va.FAXNUMBR FROM {VendorAddressTableName} AS va ";
                // The INACTIVE filter is added only when CheckForMissingColumns has stored a true
                // flag. If the key is absent, no filter is applied.
                string inactiveAddressStatus = c.Info.ContainsKey("VendorAddressInactiveColumnExists") 
                    && DataHandling.MakeBool(c.Info["VendorAddressInactiveColumnExists"], false) ? $" AND va.INACTIVE=0 " : "";
                GM_VENDOR_STATUS = $" va.VENDORID = '{SafeString(vendor.VendorNumber)}' AND va.ADRSCODE != '{SafeString(vendor.AddressCode)}' {inactiveAddressStatus}";

                var vendor_addresses = DumpTable(BuildQuery(VendorAddressTableName, true, "", "", 0, 0, GM_VENDOR_STATUS, custQ, true, ""));
                foreach (DataRow row in vendor_addresses.Rows)
                {
                    var address = new Address
                    {
                        AddressCode = row["ADRSCODE"].ToString().Trim(),
                        Address1 = row["ADDRESS1"].ToString().Trim(),
                        Address2 = row["ADDRESS2"].ToString().Trim(),
                        Address3 = row["ADDRESS3"].ToString().Trim(),
                        City = row["CITY"].ToString().Trim(),
                        State = row["STATE"].ToString().Trim(),
                        Zip = row["ZIPCODE"].ToString().Trim(),
                        Country = row["COUNTRY"].ToString().Trim(),
                    };
                    // AdditionalAddresses stays null for a vendor with no other addresses.
                    vendor.AdditionalAddresses = vendor.AdditionalAddresses ?? new List<Address>();
                    vendor.AdditionalAddresses.Add(address);
                }
            }

            return gpVendors;
        }

        /// <summary>
        /// Returns one page of at most 100 ledger accounts that have the DSPLKUPS bit set. On the
        /// first run they must also be active. ExternalID is the untrimmed ACTINDX, which is also
        /// the key BuildQuery matches against FIDESYNC for table "GL". PSTNGTYP 0 maps to
        /// BalanceSheet and any other value maps to Expense.
        /// </summary>
        public List<GLSync> Get_GLs(bool firstRun, int lastDexRow = 0, List<String> list_segExcl = null)
        {
            list_segExcl = list_segExcl ?? new List<String>();

            var custQ = $" v.DEX_ROW_ID, v.ACTINDX, v.ACTDESCR, gl.ACTNUMST, v.ACTIVE, v.PSTNGTYP " +
                        $" FROM {GLTableName} AS v " +
                        $" JOIN {GLCodeStringTableName} AS gl ON v.ACTINDX = gl.ACTINDX ";
            String POWV_CLOSED_FLAG = "67108864"; // 0x04000000
            // The bitwise AND equals the flag only when that single bit is set, whatever the other
            // DSPLKUPS bits hold.
            String FLAGS_FOR_SYNC = $" AND v.DSPLKUPS & {POWV_CLOSED_FLAG} = {POWV_CLOSED_FLAG} " + (firstRun ? " AND ACTIVE = 1 " : "");

            var gl_dt = DumpTable(BuildQuery(GLTableName, firstRun, "GL", "ACTINDX", lastDexRow, 100, FLAGS_FOR_SYNC, custQ));

            List<GLSync> gpGLs = new List<GLSync>();
            foreach (DataRow row in gl_dt.Rows)
            {
                gpGLs.Add(new GLSync()
                {
                    FriendlyName = row["ACTDESCR"].ToString().Trim(),
                    FullGLCode = row["ACTNUMST"].ToString().Trim(),
                    ExternalID = row["ACTINDX"].ToString(),
                    Dex_Row_ID = int.Parse(row["DEX_ROW_ID"].ToString().Trim()),
                    Type = Convert.ToInt32(row["PSTNGTYP"]) == 0 ? GLType.BalanceSheet : GLType.Expense,
                    Active = Convert.ToBoolean(row["ACTIVE"]),
                });
            }

            return gpGLs;
        }

        /// <summary>
        /// Not paged, so every matching term comes back in one query. With hasDexRowTS false,
        /// change detection compares LAST_SYNC against MODIFDT. DISCTYPE 4 becomes a null
        /// DiscountTypeID, and DSCPCTAM is divided by 100, so 250 becomes 2.5. Any value that fails
        /// to parse throws.
        /// </summary>
        public List<InvoiceTerm> Get_Terms(bool firstRun)
        {
            /*  DUETYPE
                  Sets options for the type of date to use when calculating the Due date based on options that are selected. Options are:
                   0 = Use the DUEDTDS field
                   1 = Use a specific date (the DUEDATE field)
                   2 = Day of month (DUEDTDS field)
            */

            /*  DISCTYPE
                  Sets options for the type of discount to use based on options that are selected. Options are:
                    1 = Percentage discount (DSCPCTAM field)
                    2 = Discount lev (DSCDLRAM field)
                    3 = Discount date (DISCDATE field)
                    4 = No discount
            */
            var tD = DumpTable(BuildQuery(TermTableName, firstRun, "Terms", "PYMTRMID", 0, 0, "", "", false, ""));

            List<InvoiceTerm> terms = new List<InvoiceTerm>();
            foreach (DataRow row in tD.Rows)
            {
                terms.Add(new InvoiceTerm
                {
                    Description = row["PYMTRMID"].ToString().Trim(),
                    DueTypeID = byte.Parse(row["DUETYPE"].ToString()),
                    DueDateDays = int.Parse(row["DUEDTDS"].ToString()),
                    DiscountTypeID = byte.Parse(row["DISCTYPE"].ToString()) == 4 ? (byte?)null : byte.Parse(row["DISCTYPE"].ToString()),
                    DiscountDateDays = int.Parse(row["DISCDTDS"].ToString()),
                    DiscountAmount = decimal.Parse(row["DSCDLRAM"].ToString()),
                    DiscountPercentage = decimal.Parse(row["DSCPCTAM"].ToString()) / 100
                });
            }
            return terms;
        }

        public Dictionary<String, String> Get_Versions(CompanyMeta c)
        {
            // When c.Info is not null, the entries are written into that same dictionary object,
            // so the company sees them too.
            Dictionary<String, String> info = (c.Info) ?? new Dictionary<string, string>();
            // FI52003 - Ralvira Module Version
            try
            {
                // Takes the newest row by DEX_ROW_ID. If the table is missing or empty the query
                // or Rows[0] throws, the empty catch swallows it, and the key is simply left
                // unset.
                var tD = DumpTable($"SELECT TOP 1 CONCAT(versionMajor, '.', versionMinor, '.', versionBuild) AS Version FROM FI52003 ORDER BY DEX_ROW_ID DESC");
                info["Ralvira Module Version"] = tD.Rows[0]["Version"].ToString().Trim();
            }
            catch { }

            // db_Upgrade - GP Version
            try
            {
                // Reads from the DYNAMICS database on the same server through a three-part name,
                // so the login needs access there as well.
                var tD = DumpTable($"SELECT TOP 1 CONCAT(db_verMajor, '.', db_verMinor, '.', db_verBuild) AS Version FROM DYNAMICS..DB_Upgrade WHERE PRODID = 0");
                info["GP Version"] = tD.Rows[0]["Version"].ToString().Trim();
            }
            catch { }
            // SY01500 - GP Version, on company record, external database name
            try
            {
                // Matches on this.Company's catalog rather than the c argument's, with quotes
                // escaped by SafeString.
                var tD = DumpTable($"SELECT TOP 1 CMPNYNAM AS CompanyName FROM DYNAMICS.dbo.SY01500 t where t.INTERID = '{SafeString(this.Company.DB.Catalog ?? "")}'");
                info["GP Company Name"] = tD.Rows[0]["CompanyName"].ToString().Trim();
            }
            catch { }

            return info;
        }

        /// <summary>
        /// Writes "True" or "False" into the same Info dictionary that Get_VendorsList later reads.
        /// It has to run before that method for the address INACTIVE filter to apply.
        /// </summary>
        public Dictionary<String, String> CheckForMissingColumns(CompanyMeta c)
        {
            Dictionary<String, String> info = (c.Info) ?? new Dictionary<string, string>();
            // See if specific columns exist post Ralvira GP Upgrade
            try
            {
                // Only tests whether the INACTIVE column exists: the query failing means it does
                // not. Get_VendorsList reads this flag to decide on the address filter.
                DumpTable($"SELECT TOP 1 INACTIVE FROM {VendorAddressTableName} WHERE INACTIVE = 0");
                info["VendorAddressInactiveColumnExists"] = true.ToString();
            }
            catch
            {
                info["VendorAddressInactiveColumnExists"] = false.ToString();
            }

            return info;
        }

        public List<InvoiceTerm> Get_Deleted_Terms()
        {
            // Finds "terms" tracking rows whose key no longer matches any term row. Only the key
            // comes back, as Description.
            var tD = DumpTable($"SELECT s.* FROM FIDESYNC s LEFT JOIN {TermTableName} t ON s.TableKey = t.PYMTRMID WHERE s.TableName = 'terms' AND t.DEX_ROW_ID IS NULL");

            List<InvoiceTerm> terms = new List<InvoiceTerm>();
            foreach (DataRow row in tD.Rows)
            {
                terms.Add(new InvoiceTerm
                {
                    Description = row["TableKey"].ToString().Trim()
                });
            }
            return terms;
        }

        /// <summary>
        /// Upserts the tracking row. On success it sets LAST_SYNC to now, clears FAILED_ATTEMPT and
        /// resets FAILED_COUNT to 0. On failure LAST_SYNC still moves to now, so the row is picked
        /// again only through the retry delay or a later change. For example, a failure at count 3
        /// sets 4, giving a 0.16-day delay of about 3.8 hours.
        /// </summary>
        public bool UpdateSyncTime(String tableName, String tableKey, bool syncSuccess=true)
        {
            String markError = syncSuccess ? "NULL" : "GETUTCDATE()";
            String incrementError = syncSuccess ? "0" : "CASE WHEN FAILED_COUNT + 1 > 8 THEN 8 ELSE FAILED_COUNT + 1 END";
            String whereQuery = "WHERE TableName = @table AND TableKey = @key ";
            var q = $"IF EXISTS (SELECT 1 FROM FIDESYNC {whereQuery}) " +
                    $"BEGIN " +
                    $"  UPDATE FIDESYNC SET LAST_SYNC = GETUTCDATE(), FAILED_ATTEMPT = {markError}, FAILED_COUNT = {incrementError} {whereQuery} " +
                    $"END " +
                    $"ELSE " +
                    $"BEGIN " +
                    $"  INSERT INTO FIDESYNC(TableName, TableKey, LAST_SYNC, FAILED_ATTEMPT, FAILED_COUNT) " +
                    $"  SELECT @table, @key, GETUTCDATE(), {markError}, {(syncSuccess ? "0" : "1")} " +
                    $"END ";
            try
            {
                using (SqlConnection sqlConn = Connection)
                {
                    sqlConn.Open();
                    var cmd = new SqlCommand(q, sqlConn);
                    // The name and key go in as parameters, so they need no SafeString escaping.
                    cmd.Parameters.AddWithValue("@table", tableName ?? "");
                    cmd.Parameters.AddWithValue("@key", tableKey);
                    var result = cmd.ExecuteNonQuery();
                    // Returns true when the UPDATE or INSERT touched a row. Any exception is
                    // swallowed and the method returns false without logging.
                    if (result > 0) return true;
                    UtilityManager.WriteToFile($"{tableName}- SYNC ERROR: Could not update {tableName} sync timestamp for {tableKey.Trim()}", Company);
                    sqlConn.Close();
                }
            }
            catch
            {
            }
            return false;

        }

        /// <summary>
        /// Removes the tracking row, so BuildQuery treats the record as untracked again. For ledger
        /// accounts that means it is picked only while ACTIVE = 1. Unlike UpdateSyncTime,
        /// exceptions here propagate.
        /// </summary>
        public bool DeleteFromSyncTable(String tableName, String tableKey, bool syncSuccess = true)
        {
            String whereQuery = "WHERE TableName = @table AND TableKey = @key ";
            String q = $" DELETE FROM FIDESYNC {whereQuery} ";

            using (SqlConnection sqlConn = Connection)
            {
                sqlConn.Open();
                var cmd = new SqlCommand(q, sqlConn);
                cmd.Parameters.AddWithValue("@table", tableName ?? "");
                cmd.Parameters.AddWithValue("@key", tableKey);
                var result = cmd.ExecuteNonQuery();
                // When no tracking row matched, it logs a message to the file and returns false.
                if (result > 0) return true;
                UtilityManager.WriteToFile($"{tableName}- SYNC ERROR: Could not delete {tableName} record for {tableKey.Trim()}", Company);
                sqlConn.Close();
                return false;
            }
        }

        /// <summary>
        /// Doubles each single quote for use inside a '...' SQL literal, so AB'C becomes AB''C. A
        /// null argument throws NullReferenceException.
        /// </summary>
        public String SafeString(string unescapedString)
        {
            return unescapedString.Replace("'", "''");
        }
    }
}
