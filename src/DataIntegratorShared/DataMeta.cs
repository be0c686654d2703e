using System;
using System.Collections.Generic;

namespace DataIntegratorShared
{
	public class Creds
	{
		public string Username;
		public string Password;
        /// <summary>
        /// Stored in plain text; only the two fields above are encrypted when saved.
        /// </summary>
        public string Company;
    }

	public class DbMeta
	{
		public string Catalog;
		public string Source;
		public Creds UnPw;
	}

	// Wasn't sure what to call this, but it acts as sort of an ID "card" of each SQL Catalog
	// Keeps connection/credential information and configuration/stat information 
	public class CompanyMeta
	{
		public DbMeta DB;
		public Creds ApiCreds;
		public bool SyncTemporaryVendors;
        public bool SyncItems;
		public bool SyncAllFirstRun;
		public bool LogToLocalFile;
        /// <summary>
        /// Defaults to true, so entries that lack this field load with GL syncing turned on.
        /// </summary>
        public bool SyncGLs = true;

		/// <summary>
		/// MinValue stands for never synced.
		/// </summary>
		public DateTime LastVersionSync = DateTime.MinValue;
		public DateTime LastSettingsChange = DateTime.MinValue;
		public List<string> VendorClassExclusionList = new();
        /// <summary>
        /// This list is stored without encryption and is not kept by SaveCompanySettings.
        /// </summary>
        public List<string> GLSegmentExclusionList = new();

        public Dictionary<string, string> Info = new();
	}
}
