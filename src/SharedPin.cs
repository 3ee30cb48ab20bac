using System;
using System.Globalization;
using UnityEngine;

namespace TheGreatestMap
{
    // One marker of the shared map. What is stored is what MapStore's format 8 writes: owner,
    // author, source, icon, kind, name, position, crossed off, created and last changed. The rest
    // (Type, Auto, HandPlaced, LegacyId, SaysNothing) is read off those.
    internal sealed class SharedPin
    {
        private const string KindPrefix = "kind:";

        public long OwnerId;
        // Who placed it by hand; empty for a marker the recorder wrote, which is what Auto reads.
        public string Author = "";
        // What it stands for: a prefab, a "kind:" form, or nothing.
        public string Source = "";
        public string Name = "";
        public Vector3 Pos;
        public bool Checked;
        public long Created;
        public long Modified;

        private string _icon = "";
        private string _kind = "";

        public string Icon
        {
            get { return _icon; }
            set { _icon = value ?? ""; }
        }

        // Its kind: the one stored, else the one a "kind:" source names.
        public string Kind
        {
            get { return _kind.Length > 0 ? _kind : IsKindOnly(Source) ? Source.Substring(KindPrefix.Length) : ""; }
            set { _kind = value ?? ""; }
        }

        // What the store holds (and format 8 writes), before anything is read off the source.
        public string StoredIcon => _icon;
        public string StoredKind => _kind;

        public PinKey Key => new PinKey(this);

        public int Type => IconRegistry.TypeFor(_icon);

        public bool Auto => string.IsNullOrEmpty(Author);

        // Placed by a player and still carrying the source a client gave it; the server's own
        // copy of such a pin has none (Unmanual).
        public bool HandPlaced => !Auto && !string.IsNullOrEmpty(Source);

        // The identity of a pin before the source became part of its key: owner, spot and icon.
        public string LegacyId => OwnerId == 0 ? "" :
            string.Concat(OwnerId.ToString("x"), "@", Hundredths(Pos.x).ToString(CultureInfo.InvariantCulture), ",",
                Hundredths(Pos.z).ToString(CultureInfo.InvariantCulture), "/", _icon);

        // No name and no kind: nothing on it says what it is.
        public bool SaysNothing => string.IsNullOrWhiteSpace(Name) && Kind.Length == 0;

        public SharedPin Clone() => (SharedPin)MemberwiseClone();

        // A kind is stored under its own name; anything else is kept as given.
        public void SetKind(string kind)
        {
            string k = (kind ?? "").Trim();
            Kind = Enum.TryParse(k, true, out Category c) && Enum.IsDefined(typeof(Category), c) ? c.ToString() : k;
        }

        // A new marker of this owner's; a hand-placed one keeps who placed it.
        internal static SharedPin Made(long owner, string author, bool auto)
        {
            return new SharedPin
            {
                OwnerId = owner,
                Author = auto ? "" : string.IsNullOrEmpty(author) ? owner.ToString(CultureInfo.InvariantCulture) : author
            };
        }

        // Positions are kept to the hundredth, as format 8 writes them; keys use the same grid.
        internal static long Hundredths(float v) => (long)Math.Round(v * 100.0, MidpointRounding.AwayFromZero);

        internal static float Snap(float v) => Hundredths(v) / 100f;

        // The source of a marker that says only what kind of thing it is.
        internal static string KindOnly(Category kind) => KindPrefix + kind;

        internal static bool IsKindOnly(string source) =>
            source != null && source.Length > KindPrefix.Length && source.StartsWith(KindPrefix, StringComparison.OrdinalIgnoreCase);

        // One pin as formats 1 to 7 wrote it (from 5 inside a byte array of its own): owner, pin
        // type, from 2 the icon key, name, position, crossed off, written by the recorder, last
        // changed, from 3 source and author, from 4 when it was first written, from 7 its kind.
        internal static SharedPin Read(ZPackage pkg, int version)
        {
            SharedPin p = new SharedPin { OwnerId = pkg.ReadLong() };
            int type = pkg.ReadInt();
            p.Icon = version >= 2 ? pkg.ReadString() : IconRegistry.LegacyKey(type);
            p.Name = pkg.ReadString();
            p.Pos = pkg.ReadVector3();
            p.Checked = pkg.ReadBool();
            bool auto = pkg.ReadBool();
            p.Modified = pkg.ReadLong();
            string author = "";
            if (version >= 3)
            {
                p.Source = pkg.ReadString();
                author = pkg.ReadString();
            }
            p.Created = version >= 4 ? pkg.ReadLong() : p.Modified;
            if (version >= 7) p.Kind = pkg.ReadString();
            // Format 8 says "by hand" by an author alone, so a hand pin of the formats without
            // one is given its owner's.
            p.Author = auto ? "" : author.Length > 0 ? author : p.OwnerId.ToString(CultureInfo.InvariantCulture);
            return p;
        }
    }
}
