namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// A store of values under string keys.
    /// </summary>
    public interface IStorageManager
    {
        T Get<T>(string key);

        void Set<T>(string key, T value);

        void Set(AStorableObject value);

        void Clear(string key);
    }
}
