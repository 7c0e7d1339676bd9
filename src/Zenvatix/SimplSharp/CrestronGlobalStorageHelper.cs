/*
 * Reads and writes values by key in the Crestron global data store, choosing the store call from
 * the requested type T. Ints, uints, longs, ulongs, doubles, bools, strings and byte arrays use
 * the store's typed slots. A DateTime is kept as a round-trip string, and AStorableObject
 * subclasses as JSON strings through Newtonsoft.Json. Reads do not check the store's status, while
 * every write and Clear checks for CDS_SUCCESS and throws with the error code otherwise. Objects
 * are written through Set(AStorableObject), which takes the key from the object, and read back
 * with Get<T>.
 */
using System;
using System.Globalization;
using Crestron.SimplSharp.CrestronDataStore;
using Newtonsoft.Json;

namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// Get and Set are declared new and hide the base versions, so which one runs depends on the
    /// static type of the reference used.
    /// </summary>
    public class CrestronGlobalStorageHelper : ACrestronStorageHelper, IStorageManager
    {
        public CrestronGlobalStorageHelper() { }

        #region Get Value
        /// <summary>
        /// Types are tested in order with exact equality, so only the listed types are served. For
        /// example short or DateTime? reaches the last branch, which throws a plain Exception,
        /// unlike Set's InvalidOperationException.
        /// </summary>
        public new T Get<T>(string key)
        {
            Type type = typeof(T);

            // For a nullable T the boxed int is unboxed into int?, so the result is never null.
            if (type == typeof(int) || type == typeof(int?))
            {
                return (T)(object)GetInt(key);
            }
            else if (type == typeof(uint) || type == typeof(uint?))
            {
                return (T)(object)GetUint(key);
            }
            else if (type == typeof(string))
            {
                return (T)(object)GetString(key);
            }
            else if (type == typeof(bool) || type == typeof(bool?))
            {
                return (T)(object)GetBool(key);
            }
            else if (type == typeof(double) || type == typeof(double?))
            {
                return (T)(object)GetDouble(key);
            }
            else if (type == typeof(long) || type == typeof(long?))
            {
                return (T)(object)GetLong(key);
            }
            else if (type == typeof(ulong) || type == typeof(ulong?))
            {
                return (T)(object)GetUlong(key);
            }
            else if (type == typeof(byte[]))
            {
                return (T)(object)GetBytes(key);
            }
            else if (type == typeof(DateTime))
            {
                return (T)(object)GetDateTime(key);
            }
            else if (type.IsSubclassOf(typeof(AStorableObject)))
            {
                return (T)(object)this.GetObject<T>(key);
            }
            else
            {
                throw new Exception("Type not supported for global Crestron storage");
            }
        }

        /// <summary>
        /// Each typed read passes the key to the matching GetGlobal*Value call and returns the out
        /// value. The returned status is dropped, so the caller is not told when a key is absent or
        /// a read fails.
        /// </summary>
        protected override bool GetBool(string key)
        {
            bool b = false;

            CrestronDataStoreStatic.GetGlobalBoolValue(key, out b);

            return b;
        }

        protected override byte[] GetBytes(string key)
        {
            byte[] bytes = null;

            CrestronDataStoreStatic.GetGlobalByteValue(key, out bytes);

            return bytes;
        }

        protected override double GetDouble(string key)
        {
            double d = 0;

            CrestronDataStoreStatic.GetGlobalDoubleValue(key, out d);

            return d;
        }

        protected override int GetInt(string key)
        {
            int i = 0;

            CrestronDataStoreStatic.GetGlobalIntValue(key, out i);

            return i;
        }

        protected override long GetLong(string key)
        {
            long l = 0;

            CrestronDataStoreStatic.GetGlobalLongValue(key, out l);

            return l;
        }

        /// <summary>
        /// Objects share the string slot with GetString, so reading the same key as a string gives
        /// the raw JSON. A null string gives default(T), which is null for these class types.
        /// </summary>
        protected override T GetObject<T>(string key)
        {
            string value = null;

            CrestronDataStoreStatic.GetGlobalStringValue(key, out value);

            if (value != null)
            {
                // JSON text that does not fit T makes the deserializer throw.
                return JsonConvert.DeserializeObject<T>(value);
            }
            else
            {
                return default(T);
            }
        }

        protected override string GetString(string key)
        {
            string s = null;

            CrestronDataStoreStatic.GetGlobalStringValue(key, out s);

            return s;
        }

        protected override uint GetUint(string key)
        {
            uint ui = 0;

            CrestronDataStoreStatic.GetGlobalUintValue(key, out ui);

            return ui;
        }

        protected override ulong GetUlong(string key)
        {
            ulong ull = 0;

            CrestronDataStoreStatic.GetGlobalULongValue(key, out ull);

            return ull;
        }

        /// <summary>
        /// Null or empty stored text gives new DateTime(), the type's minimum value. Other text
        /// goes through DateTime.Parse with the invariant culture, keeping the stored kind, and
        /// throws FormatException if it cannot be read.
        /// </summary>
        protected DateTime GetDateTime(string key)
        {
            string value = this.GetString(key);

            if (String.IsNullOrEmpty(value))
            {
                return new DateTime();
            }
            else
            {
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }
        #endregion

        #region Set Value
        /// <summary>
        /// Mirrors Get&lt;T&gt; branch for branch, so a value written here reads back with the same
        /// T. Unsupported types throw InvalidOperationException before anything is stored.
        /// </summary>
        public new void Set<T>(string key, T value)
        {
            Type type = typeof(T);

            // A null nullable value fails at the (int)(object) unboxing with
            // NullReferenceException, before the store is called.
            if (type == typeof(int) || type == typeof(int?))
            {
                this.SetInt(key, (int)(object)value);
            }
            else if (type == typeof(uint) || type == typeof(uint?))
            {
                this.SetUint(key, (uint)(object)value);
            }
            else if (type == typeof(string))
            {
                this.SetString(key, (string)(object)value);
            }
            else if (type == typeof(bool) || type == typeof(bool?))
            {
                this.SetBool(key, (bool)(object)value);
            }
            else if (type == typeof(double) || type == typeof(double?))
            {
                this.SetDouble(key, (double)(object)value);
            }
            else if (type == typeof(long) || type == typeof(long?))
            {
                this.SetLong(key, (long)(object)value);
            }
            else if (type == typeof(ulong) || type == typeof(ulong?))
            {
                this.SetUlong(key, (ulong)(object)value);
            }
            else if (type == typeof(byte[]))
            {
                this.SetBytes(key, (byte[])(object)value);
            }
            else if (type == typeof(DateTime))
            {
                this.SetDateTime(key, (DateTime)(object)value);
            }
            else if (type.IsSubclassOf(typeof(AStorableObject)))
            {
                throw new InvalidOperationException("Use the Set(AStorableObject value) method instead.");
            }
            else
            {
                throw new InvalidOperationException("Type not supported for global Crestron storage");
            }
        }

        /// <summary>
        /// The key is the object's StoreKey, and a null value throws when StoreKey is read.
        /// </summary>
        public void Set(AStorableObject value)
        {
            this.SetObject<AStorableObject>(value.StoreKey, value);
        }

        /// <summary>
        /// Each typed write calls the matching SetGlobal*Value and throws an Exception that ends
        /// with the CDS_ERROR value whenever the result is not CDS_SUCCESS.
        /// </summary>
        protected override void SetBool(string key, bool value)
        {
            var result = CrestronDataStoreStatic.SetGlobalBoolValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set bool value in global storage: " + result);
            }
        }

        protected override void SetBytes(string key, byte[] value)
        {
            var result = CrestronDataStoreStatic.SetGlobalByteValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set byte array value in global storage: " + result);
            }
        }

        protected override void SetDouble(string key, double value)
        {
            var result = CrestronDataStoreStatic.SetGlobalDoubleValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set double value in global storage: " + result);
            }
        }

        protected override void SetInt(string key, int value)
        {
            var result = CrestronDataStoreStatic.SetGlobalIntValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set int value in global storage: " + result);
            }
        }

        protected override void SetLong(string key, long value)
        {
            var result = CrestronDataStoreStatic.SetGlobalLongValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set long value in global storage: " + result);
            }
        }

        /// <summary>
        /// The JSON goes into the string slot, so a later Set&lt;string&gt; on the same key
        /// overwrites it, and Get&lt;T&gt; would then try to parse that text.
        /// </summary>
        protected override void SetObject<T>(string key, T value)
        {
            var strValue = JsonConvert.SerializeObject(value);

            var result = CrestronDataStoreStatic.SetGlobalStringValue(key, strValue);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set object value in global storage: " + result);
            }
        }

        protected override void SetString(string key, string value)
        {
            var result = CrestronDataStoreStatic.SetGlobalStringValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set string value in global storage: " + result);

            }
        }

        protected override void SetUint(string key, uint value)
        {
            var result = CrestronDataStoreStatic.SetGlobalUintValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set uint value in global storage: " + result);

            }
        }

        protected override void SetUlong(string key, ulong value)
        {
            var result = CrestronDataStoreStatic.SetGlobalULongValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set ulong value in global storage: " + result);

            }
        }

        /// <summary>
        /// Written in the round-trip ("o") format, so fractions of a second and the kind are kept
        /// and any culture reads it back.
        /// </summary>
        protected void SetDateTime(string key, DateTime value)
        {
            this.SetString(key, value.ToString("o", CultureInfo.InvariantCulture));
        }
        #endregion

        #region Other Methods
        /// <summary>
        /// Failure is reported like the writes, with both the key and the CDS_ERROR value in the
        /// message.
        /// </summary>
        public override void Clear(string key)
        {
            var result = CrestronDataStoreStatic.clearGlobal(key);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception(String.Format("Failed to clear key {0} from global storage: {1}", key, result));
            }
        }
        #endregion
    }
}
