/*
 * A serializable vendor record that extends Contact. It adds the vendor number, the name printed
 * on checks, the default terms, account numbers and default GL codes. The constructor only calls
 * the base constructor and sets none of these properties.
 */
using System;
using System.Collections.Generic;

namespace Ralvira.Data
{
    [Serializable]
    public class Vendor : Contact
    {
        #region --------================ Properties ==================

        /// <summary>
        /// The Vendor identification number
        /// </summary>
        public virtual string VendorNumber { get; set; }
        public virtual string PrintNameOnCheck { get; set; }
        public virtual string DefaultTerms { get; set; }
        public virtual List<string> AccountNumbers { get; set; }
        public virtual List<VendorGLCode> DefaultGLs { get; set; }

        #endregion

        #region --------================ Constructors ==================

        public Vendor() : base()
        {
        }

        #endregion
    }
}
