/*
 * A serializable plain record of a sync failure, kept as strings; it does not derive from
 * Exception.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class SyncException
    {

        public string ServiceName { get; set; }
        public string Activity { get; set; }
        public string StackTrace { get; set; }
        public string AdditionalInfo { get; set; }

    }
}
