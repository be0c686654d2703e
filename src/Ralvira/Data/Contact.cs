using System;
using System.Collections.Generic;

namespace Ralvira.Data
{
    /// <summary>
    /// What a vendor and a customer have in common.
    /// </summary>
    [Serializable]
    public class Contact : DataObject
    {
        #region --------================ Properties ==================

        public virtual string CompanyName { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual string ContactClass { get; set; }
        public virtual string AddressCode { get; set; }
        public virtual Address AddressInfo { get; set; }
        /// <summary>
        /// Null when the contact has no address besides AddressInfo.
        /// </summary>
        public virtual List<Address> AdditionalAddresses { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual string FaxNumber { get; set; }
        public virtual string Email { get; set; }

        #endregion

        #region --------================ Constructors ==================

        public Contact() : base()
        {
        }

        #endregion
    }
}
