using System;
using System.Collections.Generic;

namespace Ralvira.Data
{
    [Serializable]
    public class Payment : DataObject<int?>
    {
        /// <summary>
        /// Backed by the inherited Key, so PaymentID and Key always hold the same value.
        /// </summary>
        public virtual int? PaymentID { get { return Key; } set { Key = value; } }
        public virtual int? PaymentAccountID { get; set; }
        public virtual int PayeeUserID { get; set; }
        public virtual int PayerUserID { get; set; }
        
        /// <summary>
        /// V2 - Sender's company/brand name
        /// </summary>
        public virtual string PayerName { get; set; }
        
        /// <summary>
        /// V2 - Payee's company/brand name
        /// </summary>
        public virtual string PayeeName { get; set; }
        
        public virtual DateTime? ProcessingDate { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual string PaymentNumber { get; set; }
        public virtual string CheckNumber { get; set; }
        /// <summary>
        /// Nullable, unlike Amount, so a missing reference number stays distinct from zero.
        /// </summary>
        public virtual int? ReferenceNumber { get; set; }
        public virtual string MerchantReferenceNumber { get; set; }
        public virtual decimal Amount { get; set; }
        /// <summary>
        /// Without a value this defaults to ACH, the enum member numbered 0.
        /// </summary>
        public virtual PaymentOption PaymentOption { get; set; }
        public virtual DepositOption DepositOption { get; set; }
        public virtual string CancelReason { get; set; }
        public virtual string Memo { get; set; }
        /// <summary>
        /// May be null; nothing in this class creates the list.
        /// </summary>
        public virtual List<Remittance> Remittance { get; set; }
        public virtual List<Attachment> Attachments { get; set; }
        public virtual PaymentStatus Status { get; set; }

        public virtual DateTime? DueDate { get; set; }

        /// <summary>
        /// V2 - Sender's currency code
        /// </summary>
        public virtual string CurrencyCode { get; set; }

        /// <summary>
        /// V2 - if sender's user account has Payment:Approve privilege, this will return true otherwise false
        /// </summary>
        public virtual bool? canApprove { get; set; }

        /// <summary>
        /// V2 - If payment is pending approval, the full name of the next approver
        /// </summary>
        public virtual string NextApproverName { get; set; }
    }
}
