// Stand-in for the Crestron SDK's global data store: a plain in-memory store with one slot per
// value type, so a string and an int may share a key.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp.CrestronDataStore
{
    /// <summary>
    /// Each typed getter and setter goes through one generic Get or Set. Values sit in one
    /// dictionary, under a lock, keyed by value type and key. So a getter of another type than the
    /// setter used finds nothing: it returns the type's default with CDS_RECORD_NOT_FOUND.
    /// clearGlobal removes the key from every type slot.
    /// </summary>
    public static class CrestronDataStore
    {
        public enum CDS_ERROR
        {
            CDS_SUCCESS,
            CDS_RECORD_NOT_FOUND,
        }
    }

    public static class CrestronDataStoreStatic
    {
        private static readonly Dictionary<Tuple<Type, string>, object> Store = new Dictionary<Tuple<Type, string>, object>();

        private static CrestronDataStore.CDS_ERROR Set<T>(string key, T value)
        {
            lock (Store)
            {
                Store[Tuple.Create(typeof(T), key)] = value;
            }

            return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
        }

        private static CrestronDataStore.CDS_ERROR Get<T>(string key, out T value)
        {
            object stored;
            lock (Store)
            {
                bool found = Store.TryGetValue(Tuple.Create(typeof(T), key), out stored);
                value = found ? (T)stored : default(T);
                return found ? CrestronDataStore.CDS_ERROR.CDS_SUCCESS : CrestronDataStore.CDS_ERROR.CDS_RECORD_NOT_FOUND;
            }
        }

        /// <summary>Clears the key in every slot; a key held in none is not found.</summary>
        public static CrestronDataStore.CDS_ERROR clearGlobal(string key)
        {
            lock (Store)
            {
                int removed = 0;
                foreach (var slot in new List<Tuple<Type, string>>(Store.Keys))
                {
                    if (slot.Item2 == key && Store.Remove(slot))
                    {
                        removed++;
                    }
                }

                return removed > 0 ? CrestronDataStore.CDS_ERROR.CDS_SUCCESS : CrestronDataStore.CDS_ERROR.CDS_RECORD_NOT_FOUND;
            }
        }

        public static CrestronDataStore.CDS_ERROR GetGlobalBoolValue(string key, out bool value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalByteValue(string key, out byte[] value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalDoubleValue(string key, out double value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalIntValue(string key, out int value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalLongValue(string key, out long value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalStringValue(string key, out string value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalUintValue(string key, out uint value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalULongValue(string key, out ulong value) { return Get(key, out value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalBoolValue(string key, bool value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalByteValue(string key, byte[] value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalDoubleValue(string key, double value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalIntValue(string key, int value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalLongValue(string key, long value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalStringValue(string key, string value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalUintValue(string key, uint value) { return Set(key, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalULongValue(string key, ulong value) { return Set(key, value); }
    }
}
