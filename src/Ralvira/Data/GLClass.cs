using System;
namespace Ralvira.Data
{
    /// <summary>A field representing the class of a general ledger account.</summary>
    [Serializable]
    public class GLClass : DataObject
    {
        //============================================================
        #region --------================ Properties ==================
        //============================================================

        /// <summary>Gets or sets the identity of this entity.</summary>
        public int ID {get; set;}

        /// <summary>Gets or sets the name of this entity.</summary>
        public string? Name { get; set; }

        #endregion
        
        //============================================================
        #region --------================ Constructors ==================
        //============================================================

        /// <summary>Initializes a <see cref="GLClass"/> object.</summary>
        public GLClass()
            : base()
        {
        }
        #endregion

        //============================================================
    }
}
