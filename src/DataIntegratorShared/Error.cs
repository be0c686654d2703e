/*
 * Shows an exception's message in a modal error box, or writes a text entry to the Windows
 * Application event log under the DataIntegrator source.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DataIntegratorShared
{
    //Error is a type of alert that appears anywhere.
    public class Error
    {
        public void ErrorMessage(Exception ex)
        {
            // A null Source leaves the caption as just "Error with ".
            MessageBox.Show(ex.Message, "Error with " + ex.Source, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }


        public void LogEvent(string logValue, EventLogEntryType logEntryType)
        {
            using EventLog eventLog = new()
            {
                Source = "DataIntegrator",
                Log = "Application"
            };

            eventLog.WriteEntry(logValue, logEntryType);           
        }
    }
}
