using System;

namespace Ralvira.Data
{
    /// <summary>
    /// A data object whose key is typed; the keyed objects map their own ID onto Key.
    /// </summary>
    [Serializable]
    public abstract class DataObject<TKey> : DataObject, IDataObject<TKey>
    {
        public virtual TKey Key { get; set; }

        protected DataObject() : base()
        {
        }
    }
}
