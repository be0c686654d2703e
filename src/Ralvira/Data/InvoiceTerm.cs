/*
 * A serializable term record with optional discount fields (type, percentage, amount, day count)
 * and a due type with an optional day count.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class InvoiceTerm : DataObject
    {
        public int TermOptionID { get; set; }

        public int? MasterUserID { get; set; }

        public string Description { get; set; }

        public byte? DiscountTypeID { get; set; }

        public decimal? DiscountPercentage { get; set; }

        public decimal? DiscountAmount { get; set; }

        public int? DiscountDateDays { get; set; }

        /// <summary>
        /// Not nullable, so an unset value reads as 0.
        /// </summary>
        public byte DueTypeID { get; set; }

        public int? DueDateDays { get; set; }
    }
}
