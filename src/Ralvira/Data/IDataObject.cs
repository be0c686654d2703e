namespace Ralvira.Data
{
    /// <summary>
    /// The untyped key that every data object carries.
    /// </summary>
    public interface IDataObject
    {
        object Key { get; set; }
    }

    /// <summary>
    /// Adds a typed key on top of the plain IDataObject.
    /// </summary>
    public interface IDataObject<TKey> : IDataObject
    {
        TKey Key { get; set; }
    }
}
