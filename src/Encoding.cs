using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Colors in the shape a .cfg gives them: <c>#RRGGBBAA</c>.
    /// </summary>
    static class Colors
    {
        static readonly System.Text.RegularExpressions.Regex BareHex =
            new System.Text.RegularExpressions.Regex("^[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$");

        /// <summary>
        /// Register the converter while the type is still unconvertible; the check up front
        /// is what makes it safe to call more than once.
        /// </summary>
        internal static void Register()
        {
            if (TomlTypeConverter.CanConvert(typeof(Color))) return;

            TomlTypeConverter.AddConverter(typeof(Color), new TypeConverter
            {
                ConvertToString = (value, type) => ToHex((Color)value),
                ConvertToObject = (text, type) => FromHex(text)
            });
        }

        internal static string ToHex(Color color)
        {
            return "#" + ColorUtility.ToHtmlStringRGBA(color);
        }

        /// <summary>
        /// <c>#RRGGBB</c> or <c>#RRGGBBAA</c>, with or without the leading <c>#</c>.
        /// The empty string reads as clear.
        /// </summary>
        internal static Color FromHex(string text)
        {
            // Whitespace-only text also reads as clear.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return Color.clear;

            text = text.Trim();
            // '#' is added only to bare hex, so colour names such as "red" still go to Unity's
            // parser unchanged.
            if (text[0] != '#' && BareHex.IsMatch(text))
                text = "#" + text;

            Color color;
            if (ColorUtility.TryParseHtmlString(text, out color))
                return color;

            // Thrown so the settings loader can report the bad value.
            throw new System.FormatException(text + " is not a color this understands; try a hex value such as #B07CFF.");
        }
    }

    /// <summary>
    /// A column built one value at a time into bytes, and read back one value at a time out of them.
    /// </summary>
    sealed class ColumnWriter
    {
        readonly List<byte> _bytes = new List<byte>();

        /// <summary>A number between zero and anything; seven bits at a time, least significant first, with the top bit saying another follows.</summary>
        internal void Var(long value)
        {
            // Cast to unsigned so a negative value still ends the loop. It takes ten bytes, so
            // negatives belong in Zig. Example: 300 becomes 0xAC 0x02.
            ulong v = (ulong)value;
            while (true)
            {
                byte low = (byte)(v & 0x7F);
                v >>= 7;
                if (v == 0) { _bytes.Add(low); return; }
                _bytes.Add((byte)(low | 0x80));
            }
        }

        /// <summary>A number that may be negative; the sign is carried in the position rather than in a spare two's-complement bit, which is what would make small negatives long.</summary>
        internal void Zig(long value) { Var((value << 1) ^ (value >> 63)); }

        internal void Byte(byte value) { _bytes.Add(value); }

        /// <summary>Eight bytes, little-endian.</summary>
        internal void Long(long value)
        {
            for (int shift = 0; shift < 8; shift++) _bytes.Add((byte)(value >> (shift * 8)));
        }

        internal void Str(string value)
        {
            // Null is written as the empty string. The prefix is the UTF-8 byte count, not the
            // character count.
            byte[] encoded = Encoding.UTF8.GetBytes(value ?? "");
            Var(encoded.Length);
            _bytes.AddRange(encoded);
        }

        internal byte[] Done() { return _bytes.ToArray(); }
    }

    sealed class ColumnReader
    {
        readonly byte[] _bytes;
        int _at;

        internal ColumnReader(byte[] bytes) { _bytes = bytes ?? new byte[0]; }

        internal bool More { get { return _at < _bytes.Length; } }

        internal long Var()
        {
            ulong value = 0;
            int shift = 0;
            // A truncated value stops at the end of the buffer and returns the bits read so far.
            while (_at < _bytes.Length)
            {
                byte b = _bytes[_at++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
                shift += 7;
            }
            return (long)value;
        }

        internal long Zig()
        {
            long raw = Var();
            // Undoes Zig: 0, 1, 2, 3 read as 0, -1, 1, -2.
            return (raw >> 1) ^ -(raw & 1);
        }

        /// <summary>
        /// Past the end this reads 0.
        /// </summary>
        internal byte Byte() { return _at < _bytes.Length ? _bytes[_at++] : (byte)0; }

        internal long Long()
        {
            long value = 0;
            // A short buffer leaves the missing high bytes zero.
            for (int shift = 0; shift < 8 && _at < _bytes.Length; shift++)
                value |= (long)_bytes[_at++] << (shift * 8);
            return value;
        }

        internal string Str()
        {
            int length = (int)Var();
            // A zero or overrunning length gives "" and leaves the position just after the length
            // prefix.
            if (length <= 0 || _at + length > _bytes.Length) return "";
            string value = Encoding.UTF8.GetString(_bytes, _at, length);
            _at += length;
            return value;
        }
    }

    /// <summary>
    /// The distinct strings of one column, written out once and referred to by a small number,
    /// numbered in the order they were first given.
    /// </summary>
    sealed class StringTable
    {
        readonly List<string> _values = new List<string>();
        readonly Dictionary<string, int> _index = new Dictionary<string, int>(System.StringComparer.Ordinal);

        internal int Of(string value)
        {
            // Null and "" share one index.
            value = value ?? "";
            int existing;
            if (_index.TryGetValue(value, out existing)) return existing;

            // Indices run from 0 in first-seen order, which is the order Write emits them.
            existing = _values.Count;
            _values.Add(value);
            _index[value] = existing;
            return existing;
        }

        internal void Write(ColumnWriter into)
        {
            into.Var(_values.Count);
            foreach (string value in _values) into.Str(value);
        }

        internal static List<string> Read(ColumnReader from)
        {
            int count = (int)from.Var();
            List<string> values = new List<string>();
            // Stops early if the data runs out before the stated count.
            for (int i = 0; i < count && from.More; i++) values.Add(from.Str());
            return values;
        }
    }
}
