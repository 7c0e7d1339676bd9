/*
 * The binary property lists that the text-input (_tiD) and now-playing (NowPlayingInfoKey) messages
 * carry, each one plain dictionary read and written by the helpers below:
 *   text input:  "sessionUUID" (data) the field's session, "text" (string) the field's text;
 *   now playing: "title" (string), "bundleIdentifier" (string), "duration" and "elapsedTime" (real,
 *                seconds), "playbackState" (integer: 1 playing, 2 paused), "artworkData" (data).
 * A key that is absent is a field the message does not carry.
 */
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;
using Zenvatix.Protocol.CompanionLink;

namespace telbetia
{
    /// <summary>
    /// A decoded property list dictionary, its values as strings, byte[], numbers and bools.
    /// </summary>
    internal sealed class PlistDictionary
    {
        public PlistDictionary(Dictionary<string, object> values)
        {
            this.Values = values;
        }

        public readonly Dictionary<string, object> Values;

        public object this[string key]
        {
            get
            {
                object value;
                return this.Values.TryGetValue(key, out value) ? value : null;
            }
        }

        public double? GetNumber(string key)
        {
            object value = this[key];
            return value == null ? (double?)null : System.Convert.ToDouble(value);
        }
    }

    /// <summary>
    /// Binary property lists, handed on to plist-cil.
    /// </summary>
    internal static class BinaryPlist
    {
        /// <summary>
        /// Throws when the bytes are not a property list whose root is a dictionary.
        /// </summary>
        public static PlistDictionary Parse(byte[] data)
        {
            var root = PropertyListParser.Parse(data) as NSDictionary;
            if (root == null)
            {
                throw new InvalidDataException("The property list is not a dictionary");
            }

            return new PlistDictionary((Dictionary<string, object>)root.ToObject());
        }

        public static byte[] Write(PlistDictionary list)
        {
            var root = new NSDictionary();
            foreach (var entry in list.Values)
            {
                root.Add(entry.Key, NSObject.Wrap(entry.Value));
            }

            return BinaryPropertyListWriter.WriteToArray(root);
        }
    }

    /// <summary>
    /// The text-input field's data.
    /// </summary>
    internal static class TextInputField
    {
        public static byte[] GetSession(PlistDictionary field)
        {
            return field["sessionUUID"] as byte[];
        }

        public static string GetText(PlistDictionary field)
        {
            return field["text"] as string ?? string.Empty;
        }

        /// <summary>
        /// The payload that sets the text of the field with that session.
        /// </summary>
        public static PlistDictionary Create(byte[] session, string text)
        {
            return new PlistDictionary(new Dictionary<string, object> { { "sessionUUID", session }, { "text", text } });
        }
    }

    /// <summary>
    /// The now-playing update.
    /// </summary>
    internal static class NowPlayingUpdate
    {
        public static NowPlayingInfo Read(PlistDictionary update)
        {
            var info = new NowPlayingInfo();
            info.Status = (PlaybackStatus)(int)(update.GetNumber("playbackState") ?? 0);
            info.Metadata.Title = update["title"] as string;
            info.Metadata.BundleId = update["bundleIdentifier"] as string;
            info.Metadata.Duration = update.GetNumber("duration");
            info.Metadata.TimeOffset = update.GetNumber("elapsedTime");
            info.ImageData = update["artworkData"] as byte[];
            return info;
        }

        /// <summary>
        /// The payload of an update carrying the fields that are set.
        /// </summary>
        public static PlistDictionary Create(NowPlayingInfo info)
        {
            var values = new Dictionary<string, object>();
            Put(values, "playbackState", info.Status == PlaybackStatus.None ? null : (object)(int)info.Status);
            Put(values, "title", info.Metadata.Title);
            Put(values, "bundleIdentifier", info.Metadata.BundleId);
            Put(values, "duration", info.Metadata.Duration);
            Put(values, "elapsedTime", info.Metadata.TimeOffset);
            Put(values, "artworkData", info.ImageData);
            return new PlistDictionary(values);
        }

        private static void Put(Dictionary<string, object> values, string key, object value)
        {
            if (value != null)
            {
                values.Add(key, value);
            }
        }
    }
}
