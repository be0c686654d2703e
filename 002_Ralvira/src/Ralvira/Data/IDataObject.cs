namespace Ralvira.Data
{
    /// <summary>
    /// Adds a typed key on top of the plain IDataObject.
    /// </summary>
    public interface IDataObject<TKey> : IDataObject
    {
        TKey Key { get; set; }
    }
}
