using System;
using System.IO;
using System.Threading.Tasks;
using DataIntegratorShared;

namespace DrameZa
{
    public static class UtilityManager
    {
        /// <summary>
        /// Beside the saved companies, one file per company catalog.
        /// </summary>
        public static string LogFilePath(CompanyMeta company) => Path.Combine(ConnectionHelper.directoryPath, $"Log_{company.DB?.Catalog}.txt");

        /// <summary>
        /// Appends a time-stamped line, only when the company logs to a local file.
        /// </summary>
        public static void WriteToFile(string message, CompanyMeta company)
        {
            if (company == null || !company.LogToLocalFile) return;

            ConnectionHelper.EnsureServiceDir();
            File.AppendAllText(LogFilePath(company), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }

        /// <summary>
        /// Writes the error locally and sends it under the company's API credentials.
        /// </summary>
        public static async Task LogError(Exception ex, CompanyMeta company)
        {
            WriteToFile("ERROR: " + ex, company);
            await new RalviraServiceController(company).SendError(ex);
        }
    }
}
