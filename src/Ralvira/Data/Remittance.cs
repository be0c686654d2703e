/*
 * A serializable remittance line that links a payment to an invoice by IDs, with an amount and
 * reference details. Normalize fills missing IDs and types.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class Remittance : DataObject
	{ 
		public virtual int? PaymentID { get; set; }
		public virtual int? InvoiceID { get; set; }
		public virtual string InvoiceNumber { get; set; }
		public virtual decimal Amount { get; set; }
        public virtual int? DocumentType { get; set; }
        public virtual DateTime ReferenceDate { get; set; }
        public virtual string PaymentStatus { get; set; }

        public override void Normalize()
        {
            if (PaymentID == null) PaymentID = 0;
            // DocumentType is an int, so the InvoiceType value is cast and stored as 1.
            if (DocumentType == null) DocumentType = (int)InvoiceType.Invoice;
        }
    }
}
