namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// Typed access to a Crestron data store. A store implements the typed accessors; the generic
    /// Get and Set here keep every value as a stored object, and a store that knows the types hides
    /// them with its own.
    /// </summary>
    public abstract class ACrestronStorageHelper
    {
        public T Get<T>(string key)
        {
            return this.GetObject<T>(key);
        }

        public void Set<T>(string key, T value)
        {
            this.SetObject<T>(key, value);
        }

        public abstract void Clear(string key);

        protected abstract bool GetBool(string key);

        protected abstract byte[] GetBytes(string key);

        protected abstract double GetDouble(string key);

        protected abstract int GetInt(string key);

        protected abstract long GetLong(string key);

        protected abstract T GetObject<T>(string key);

        protected abstract string GetString(string key);

        protected abstract uint GetUint(string key);

        protected abstract ulong GetUlong(string key);

        protected abstract void SetBool(string key, bool value);

        protected abstract void SetBytes(string key, byte[] value);

        protected abstract void SetDouble(string key, double value);

        protected abstract void SetInt(string key, int value);

        protected abstract void SetLong(string key, long value);

        protected abstract void SetObject<T>(string key, T value);

        protected abstract void SetString(string key, string value);

        protected abstract void SetUint(string key, uint value);

        protected abstract void SetUlong(string key, ulong value);
    }
}
