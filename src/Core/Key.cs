/*
 * An identifier whose equality, hash and ordering use only KEY, the upper-cased key text. Name is
 * display text that can change through SetName without affecting identity. The factory methods
 * return null for input that is empty after DeepTrim, so callers must handle null.
 */
using System;

namespace PRIVARA.Core;

public sealed class Key : IComparable<Key>, IComparable {
    private readonly UniqueString KEY;
    private UniqueString Name;

    internal Key(int reportingStructureLevel) {
        Name = UniqueString.New("Reporting Level");
        // Name is fixed text; only the level number makes these keys distinct.
        KEY = UniqueString.New("REPORTING_STRUCTURE_LEVEL_" + reportingStructureLevel);
    }

    private Key(string keyString, string nameString) {
        KEY = UniqueString.New(keyString);
        SetName(nameString);
    }

    internal static Key New(string s) {
        s = Tools.DeepTrim(s);
        if (string.IsNullOrEmpty(s)) return null;
        // The same trimmed text gives the upper-cased key and the display name, so keys that
        // differ only in case are equal.
        return new Key(s.ToUpperInvariant(), s);
    }

    internal static Key New(string keyString, string nameString) {
        keyString = Tools.DeepTrim(keyString);
        if (string.IsNullOrEmpty(keyString)) return null;
        return new Key(keyString.ToUpperInvariant(), nameString);
    }

    /// <summary>
    /// A shallow copy; a later SetName on the clone replaces only the clone's Name field.
    /// </summary>
    public Key Clone() => (Key)MemberwiseClone();

    public override string ToString() => Name.ToString();

    public string ToKeyString() => KEY.ToString();

    internal UniqueString ToUniqueName() => Name;

    public void SetName(string newName) {
        Name = UniqueString.New(Tools.DeepTrim(newName));
        // When UniqueString.New returns null for the trimmed name, Name falls back to KEY.
        if (Name is null) Name = KEY;
    }

    public override int GetHashCode() => KEY.GetHashCode();

    public override bool Equals(object obj) {
        if (obj is Key k) return KEY.Equals(k.KEY);
        // Compared with the upper-case key text, so a lower-case string is not equal.
        if (obj is string s) return KEY.ToString().Equals(s);
        return false;
    }
    public static bool operator ==(Key a, Key b) => a is null ? b is null : b is not null && a.KEY == b.KEY;
    public static bool operator !=(Key a, Key b) => !(a == b);

    public int CompareTo(Key other) => KEY.CompareTo(other.KEY);

    public int CompareTo(object o) {
        // o is typed object, so this == is reference equality rather than the Key operator.
        if (this == o) return 0;
        // A null argument gives -1, placing this key before null.
        if (o == null) return -1;
        if (o is Key thatKey) return KEY.CompareTo(thatKey.KEY);
        return KEY.CompareTo(o.ToString());
    }
}
