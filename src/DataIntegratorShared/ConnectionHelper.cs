/*
 * Stores company connection settings as one JSON file in a shared machine-wide folder.
 * SaveCompanySettings encrypts the connection and credential strings through DataHandling.enc_str.
 * GetSavedCompanies reverses this with DataHandling.Decrypt. Both call EnsureServiceDir first, so
 * the folder exists before the file is read or written.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DataIntegratorShared
{
    public class ConnectionHelper
    {
        /// <summary>
        /// Public so other code can locate the folder; filePath is built from it, so the JSON file
        /// always lives inside this folder.
        /// </summary>
        public static readonly string directoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralvira\\Services");

        static string filePath = Path.Combine(directoryPath,
            "Companies.json");

        public static void SaveCompanySettings(List<CompanyMeta> list)
        {
            // Without this, WriteAllText would throw DirectoryNotFoundException on a machine where
            // the folder was never created.
            EnsureServiceDir();
            
            // CREDENTIALS ARE ENCRYPTED WHEN SAVED
            var encList = new List<CompanyMeta>();
            foreach (var company in list)
            {
                // A separate encrypted copy is built, so the caller's objects keep their plain
                // values. DB, DB.UnPw, ApiCreds and VendorClassExclusionList must be non-null, or
                // this throws NullReferenceException. Null strings stay null because enc_str
                // passes them through.
                var encCompany = new CompanyMeta
                {
                    DB = new DbMeta
                    {
                        Catalog = DataHandling.enc_str(company.DB.Catalog),
                        Source = DataHandling.enc_str(company.DB.Source),
                        UnPw = new Creds
                        {
                            Username = DataHandling.enc_str(company.DB.UnPw.Username),
                            Password = DataHandling.enc_str(company.DB.UnPw.Password),
                        }
                    },
                    ApiCreds = new Creds
                    {
                        Username = DataHandling.enc_str(company.ApiCreds.Username),
                        Password = DataHandling.enc_str(company.ApiCreds.Password),
                        Company = company.ApiCreds.Company
                    },
                    SyncTemporaryVendors = company.SyncTemporaryVendors,
                    SyncGLs = company.SyncGLs,
                    SyncItems = company.SyncItems,
                    SyncAllFirstRun = company.SyncAllFirstRun,
                    LogToLocalFile = company.LogToLocalFile,
                    LastVersionSync = company.SyncAllFirstRun ? DateTime.MinValue : company.LastVersionSync,
                    LastSettingsChange = company.LastSettingsChange,
                    VendorClassExclusionList = company.VendorClassExclusionList.Select(x => DataHandling.enc_str(x)).ToList(),
                    Info = company.Info
                };
                encList.Add(encCompany);
            }
            // Replaces the whole file each time, so the list passed in must hold every company to
            // keep.
            File.WriteAllText(filePath, JsonConvert.SerializeObject(encList));
        }

        public static List<CompanyMeta> GetSavedCompanies()
        {
            EnsureServiceDir();
            
            // EnsureServiceDir only creates the folder; until a save has run, the file is missing
            // and this throws FileNotFoundException.
            var text = File.ReadAllText(filePath);
            var encList = JsonConvert.DeserializeObject<List<CompanyMeta>>(text);
            
            // CREDENTIALS ARE DECRYPTED
            foreach (var company in encList)
            {
                // Fields are decrypted in place on the deserialized objects, so the returned list
                // holds plain values.
                company.DB.Catalog = DataHandling.Decrypt(company.DB.Catalog);
                company.DB.Source = DataHandling.Decrypt(company.DB.Source);
                company.DB.UnPw.Username = DataHandling.Decrypt(company.DB.UnPw.Username);
                company.DB.UnPw.Password = DataHandling.Decrypt(company.DB.UnPw.Password);
                    company.ApiCreds.Username = DataHandling.Decrypt(company.ApiCreds.Username);
                company.ApiCreds.Password = DataHandling.Decrypt(company.ApiCreds.Password);
                // THERE WAS A POSITIVE LINQ, BUT IT DIDN'T WORK ON .FOREACH()
                for (int x = 0; x < company.VendorClassExclusionList.Count; x++)
                {
                    // An index loop is used because the list items are replaced, not just read.
                    company.VendorClassExclusionList[x] = DataHandling.Decrypt(company.VendorClassExclusionList[x]);
                }
            }
            return encList;
        }

        public static void EnsureServiceDir()
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(directoryPath);
        }
    }
}
