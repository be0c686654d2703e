/*
 * Extends Contact with a customer number string and a public parameterless constructor, which
 * reflection-based serializers need in order to create instances.
 */
using System;
using System.Xml.Serialization;

namespace Ralvira.Data
{
    [Serializable]
    public class Customer : Contact
    {
        #region --------================ Properties ==================

        /// <summary>
        /// The Customer identification number
        /// </summary>
        public virtual string CustomerNumber { get; set; }

        #endregion

        #region --------================ Constructors ==================

        public Customer(): base()
        {
        }

        #endregion
    }
}
