/*
 * Runs the sync service. Main repeats a pass over every saved company and sleeps fifteen minutes
 * after each pass finishes, so passes never overlap. RunPass loads the company list, runs RunSync
 * for each company and then saves the whole list, which keeps the flags and dates that RunSync
 * changed in memory. RunSync sends terms, deleted terms, vendors and, when enabled, GL accounts
 * through SyncRecord. Vendors and GL accounts are fetched through SyncInBatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataIntegratorShared;
using Ralvira.Data;

namespace DrameZa
{
    /// <summary>
    /// The sync service: one pass over every saved company, then a wait, for as long as it runs.
    /// </summary>
    public class Program
    {
        private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(15);

        public static void Main(string[] args)
        {
            while (true)
            {
                RunPass().Wait();
                Thread.Sleep(PassInterval);
            }
        }

        public static async Task RunPass()
        {
            List<CompanyMeta> companies;
            try
            {
                // If the settings file is missing, this pass ends early, and the loop in Main
                // tries again after the wait.
                companies = ConnectionHelper.GetSavedCompanies();
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("No saved companies were found; set them up in SyncMonitor.");
                return;
            }

            foreach (var company in companies)
            {
                Console.WriteLine($"Syncing {company.DB.Catalog} on {company.DB.Source}.");
                try
                {
                    await RunSync(company);
                }
                catch (Exception ex)
                {
                    UtilityManager.WriteToFile("SYNC ERROR: " + ex.Message, company);
                    await UtilityManager.LogError(ex, company);
                }
            }
            // The list is saved even when some companies failed, so flag and date changes made
            // before a failure are kept.
            ConnectionHelper.SaveCompanySettings(companies);
        }

        /// <summary>
        /// One company's pass. A record whose call throws is marked failed and the pass goes on.
        /// </summary>
        public static async Task RunSync(CompanyMeta company)
        {
            var db = new DatabaseController(company.DB.UnPw.Username, company.DB.UnPw.Password, company.DB.Source, company.DB.Catalog, company);
            // When the connection check fails, the company is skipped for this pass and none of
            // its flags change.
            if (!await db.VerifyConnection()) return;

            var api = new RalviraServiceController(company);
            // A null settings list counts as empty, so SyncGLs keeps its saved value and no reset
            // happens.
            var settings = await api.GetSyncSettings() ?? new List<Property>();
            var syncGLs = settings.FirstOrDefault(p => p.Type == PropertyType.SyncAccountingGLs);
            if (syncGLs != null) company.SyncGLs = syncGLs.Value.MakeBool(company.SyncGLs);
            // A missing ResetSync setting gives null, and comparing with == true turns that into
            // false.
            bool resetSync = settings.FirstOrDefault(p => p.Type == PropertyType.ResetSync)?.Value.MakeBool() == true;
            if (resetSync) company.SyncAllFirstRun = true;
            // The flag is read once here, so the terms and GL fetches all see the same value; it
            // is cleared only at the end of a pass that does not throw.
            bool firstRun = company.SyncAllFirstRun;

            db.EnsureFidesyncTableExists(firstRun);

            // Version info is sent only while LastVersionSync is still MinValue; if SendInfo
            // throws, the date stays unset and the next pass tries again.
            if (company.LastVersionSync == DateTime.MinValue)
            {
                db.Get_Versions(company);
                db.CheckForMissingColumns(company);
                await api.SendInfo(company.Info);
                company.LastVersionSync = DateTime.Now;
            }

            UtilityManager.WriteToFile("Syncing terms.", company);
            foreach (var term in db.Get_Terms(firstRun))
            {
                await SyncRecord(db, company, "Terms", term.Description, async () => await api.AddTerm(term));
            }
            foreach (var term in db.Get_Deleted_Terms())
            {
                await SyncRecord(db, company, "Terms", term.Description, async () =>
                {
                    // A deleted term is not marked synced on success; instead its row is removed
                    // from the sync table, and only when DeleteTerm returns true.
                    if (await api.DeleteTerm(term.Description)) db.DeleteFromSyncTable("Terms", term.Description);
                }, false);
            }

            UtilityManager.WriteToFile("Syncing vendors.", company);
            await SyncInBatches(lastDexRow => db.Get_VendorsList(company, lastDexRow), v => v.Dex_Row_ID,
                vendor => SyncRecord(db, company, "Vendor", vendor.VendorNumber, async () => await api.AddVendor(vendor)));

            if (company.SyncGLs)
            {
                UtilityManager.WriteToFile("Syncing GL accounts.", company);
                await SyncInBatches(lastDexRow => db.Get_GLs(firstRun, lastDexRow, company.GLSegmentExclusionList), g => g.Dex_Row_ID,
                    gl => SyncRecord(db, company, "GL", gl.ExternalID, async () =>
                    {
                        // An inactive account is deleted on the API rather than added, and a
                        // success marks it synced either way.
                        if (gl.Active) await api.AddGLCode(gl);
                        else await api.DeleteGLCode(gl);
                    }));
            }

            if (resetSync)
            {
                // The reset is cleared only after every step above has run, so a pass that throws
                // earlier leaves it set and the next pass is a full run again.
                await api.UpdateSyncSetting(new Property { Type = PropertyType.ResetSync, Value = "false" });
            }
            if (firstRun) company.SyncAllFirstRun = false;
            UtilityManager.WriteToFile("Sync pass done.", company);
        }

        /// <summary>
        /// Fetches batches of 100 above the highest DEX_ROW_ID seen so far, until one holds fewer.
        /// </summary>
        private static async Task SyncInBatches<T>(Func<int, List<T>> fetch, Func<T, int> dexRowId, Func<T, Task> sync)
        {
            List<T> batch;
            int lastDexRow = 0;
            do
            {
                batch = fetch(lastDexRow);
                foreach (var record in batch) await sync(record);
                // Example: 250 rows give fetches of 100, 100 and 50, and the batch of 50 ends the
                // loop. An empty batch keeps lastDexRow and also ends the loop.
                lastDexRow = batch.Select(dexRowId).DefaultIfEmpty(lastDexRow).Max();
            } while (batch.Count >= 100);
        }

        /// <summary>
        /// Sends one record; on success its sync time is set when markSynced, on failure it is marked
        /// failed for a later retry and the error is logged.
        /// </summary>
        private static async Task SyncRecord(DatabaseController db, CompanyMeta company, string table, string key, Func<Task> send, bool markSynced = true)
        {
            try
            {
                await send();
                if (markSynced) db.UpdateSyncTime(table, key);
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller's loop goes on with the next
                // record.
                db.UpdateSyncTime(table, key, false);
                UtilityManager.WriteToFile($"{table}- SYNC ERROR: {key}: {ex.Message}", company);
                await UtilityManager.LogError(ex, company);
            }
        }
    }
}
