using System;

namespace Ralvira.Data
{
    /// <summary>A general ledger account.</summary>
    [Serializable]
    public class GLCode : DataObject
    {
        public virtual string FriendlyName { get; set; }
        public virtual string FullGLCode { get; set; }
        /// <summary>
        /// The account's identity in the accounting system it came from.
        /// </summary>
        public virtual string ExternalID { get; set; }
        public virtual GLType Type { get; set; }
        public virtual bool Active { get; set; }
    }
}
