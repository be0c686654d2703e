/*
 * A serializable data object for one address: a code, three street lines, city, state, zip and
 * country, each a virtual string that starts as null.
 */
using System;

namespace Ralvira.Data
{
    [Serializable]
    public class Address : DataObject
    {
        public virtual string AddressCode { get; set; }
        public virtual string Address1 { get; set; }
        public virtual string Address2 { get; set; }
        public virtual string Address3 { get; set; }
        public virtual string City { get; set; }
        public virtual string State { get; set; }
        public virtual string Zip { get; set; }
        public virtual string Country { get; set; }
    }
}
