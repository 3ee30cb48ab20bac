using System;
using System.Globalization;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>Shared identity for a world pin, independent of ZNet.Instance (same on client and server).</summary>
    internal readonly struct PinKey : IEquatable<PinKey>, IComparable<PinKey>
    {
        public readonly long Owner;
        public readonly Vector3 Pos;
        public readonly string Source;
        private readonly int _hash;

        /// <summary>
        /// This is default(PinKey): owner 0 and a null Source, which is why CompareTo guards Source
        /// against null.
        /// </summary>
        public static readonly PinKey None;

        public PinKey(long owner, Vector3 pos, string source)
        {
            Owner = owner;
            // Every constructor goes through the grid, so a serialised key and a recomputed one always agree on the same spot
            Pos = new Vector3(Grid(pos.x), Grid(pos.y), Grid(pos.z));
            // A null source and an empty one make the same key.
            Source = source ?? "";
            unchecked
            {
                // Overflow wraps inside the unchecked block; each field is multiplied in before
                // the next is mixed.
                int h = Owner.GetHashCode();
                h = h * 397 ^ Pos.x.GetHashCode();
                h = h * 397 ^ Pos.y.GetHashCode();
                h = h * 397 ^ Pos.z.GetHashCode();
                // Hash what Equals compares, Source included, ordinally.
                h = h * 397 ^ StringComparer.Ordinal.GetHashCode(Source);
                _hash = h;
            }
        }

        /// <summary>Snaps a coordinate to the pin grid, writing a negative zero as 0 so equal spots compare and hash alike.</summary>
        private static float Grid(float v) { float g = SharedPin.Snap(v); return g != 0f ? g : 0f; }

        public PinKey(SharedPin pin) : this(pin.OwnerId, pin.Pos, pin.Source) { }

        /// <summary>True when default(PinKey). No real pin can ever be that (Owner 0 is never a player).</summary>
        public bool IsNone => Owner == 0;

        public bool Equals(PinKey other) =>
            Owner == other.Owner && Pos.x == other.Pos.x && Pos.y == other.Pos.y && Pos.z == other.Pos.z && string.Equals(Source, other.Source, StringComparison.Ordinal);

        /// <summary>Orders by owner, then x, y and z, then the source compared ordinally.</summary>
        public int CompareTo(PinKey other)
        {
            int c = Owner.CompareTo(other.Owner);
            if (c != 0) return c;
            c = Pos.x.CompareTo(other.Pos.x);
            if (c != 0) return c;
            c = Pos.y.CompareTo(other.Pos.y);
            if (c != 0) return c;
            c = Pos.z.CompareTo(other.Pos.z);
            if (c != 0) return c;
            return string.CompareOrdinal(Source ?? "", other.Source ?? "");
        }

        public override bool Equals(object obj) => obj is PinKey key && Equals(key);
        public override int GetHashCode() => _hash;

        /// <summary>
        /// This is for display only: it rounds and leaves out y, so distinct keys can print alike.
        /// </summary>
        public override string ToString() => string.Concat(Owner.ToString("x"), "@", Pos.x.ToString("0.##"), ",", Pos.z.ToString("0.##"), string.IsNullOrEmpty(Source) ? "" : "/" + Source);

        /// <summary>Lossless single-field form: the owner and the coordinates' bits in hex, then the source.</summary>
        public string Encode() => string.Concat(Owner.ToString("x"), "|", Bits(Pos.x).ToString("x8"), "|", Bits(Pos.y).ToString("x8"), "|", Bits(Pos.z).ToString("x8"), "|", Source);

        /// <summary>Reads what Encode wrote; false for a malformed line or a key with no owner.</summary>
        public static bool TryDecode(string text, out PinKey key)
        {
            key = None;
            if (string.IsNullOrEmpty(text)) return false;
            string[] f = text.Split('|');
            // Fields beyond the fourth belong to the source, which may itself contain '|'; they
            // are rejoined when the key is built.
            if (f.Length < 5) return false;
            // A negative owner was written as the 16 hex digits of its two's complement, and
            // HexNumber reads them back as the same negative value.
            if (!long.TryParse(f[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long owner)) return false;
            Vector3 pos = new Vector3();
            for (int i = 0; i < 3; i++)
            {
                if (!uint.TryParse(f[1 + i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint bits)) return false;
                // The raw bits become a float again, e.g. 3f800000 gives 1.0; the constructor then
                // re-snaps it to the grid.
                float v = BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
                if (i == 0) pos.x = v; else if (i == 1) pos.y = v; else pos.z = v;
            }
            key = new PinKey(owner, pos, string.Join("|", f, 4, f.Length - 4));
            // An owner of 0 still fills key with the decoded value, but the result is false.
            return !key.IsNone;
        }

        private static uint Bits(float v) => BitConverter.ToUInt32(BitConverter.GetBytes(v), 0);

        public void Write(ZPackage pkg) { pkg.Write(Owner); pkg.Write(Pos); pkg.Write(Source ?? ""); }

        public static PinKey Read(ZPackage pkg)
        {
            long owner = pkg.ReadLong();
            Vector3 pos = pkg.ReadVector3();
            string source = pkg.ReadString();
            // Building through the constructor re-applies the grid and the null-to-empty rule to
            // what arrives over the network.
            return new PinKey(owner, pos, source);
        }
    }
}
