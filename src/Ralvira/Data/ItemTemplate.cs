/*
 * A serializable item template whose ID is the base class Key. Normalize replaces nulls with zero
 * or empty strings, and Empty returns a normalized new instance.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class ItemTemplate : DataObject<int?>
    {
        /// <summary>
        /// Reads and writes Key directly, so the ID and the base key can never differ.
        /// </summary>
        public virtual int? ItemTemplateID { get { return Key; } set { Key = value; } }
        public virtual int UserID { get; set; }
        public virtual string GLCode { get; set; }
        public virtual string ItemCode { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual decimal? UnitPrice { get; set; }

        public static ItemTemplate Empty
        {
            get
            {
                // Each call builds a new instance, so callers can change it freely.
                var res = new ItemTemplate();
                res.Normalize();

                return res;
            }
        }

        /// <summary>
        /// Afterwards the ID and UnitPrice are 0, not null, and the text fields are empty strings;
        /// UserID is left unchanged.
        /// </summary>
        public override void Normalize()
        {
            if (!ItemTemplateID.HasValue)
                ItemTemplateID = 0;

            if (this.GLCode == null)
                this.GLCode = string.Empty;

            if (this.ItemCode == null)
                this.ItemCode = string.Empty;

            if (this.Name == null)
                this.Name = string.Empty;

            if (this.Description == null)
                this.Description = string.Empty;

            if (!this.UnitPrice.HasValue)
                UnitPrice = 0;
        }
    }
}
