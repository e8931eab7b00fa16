namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// An entity with a key: the key property's name, its value, and a key read from text.
    /// </summary>
    public interface IUniqueEntity<T>
    {
        string KeyFieldName { get; }

        T GetKey();

        T ToKey(string value);
    }
}
