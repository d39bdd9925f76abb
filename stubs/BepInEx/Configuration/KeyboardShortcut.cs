// Stand-in for BepInEx's KeyboardShortcut (the loader can't be had here): a main key and its
// modifiers, printed as BepInEx prints it ("X + LeftShift", "Not set") and read from a config file's
// "X" or "LeftShift + X" (the main key is the one that isn't a Shift, Control or Alt key, else the first).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers.Distinct().Where(k => k != mainKey).OrderBy(k => (int)k)).ToArray();
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] parsed = str.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            KeyCode main = parsed.FirstOrDefault(k => k < KeyCode.RightShift || k > KeyCode.LeftAlt);
            if (main == KeyCode.None && parsed.Length > 0) main = parsed[0];
            return new KeyboardShortcut(main, parsed.Where(k => k != main).ToArray());
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : keys.Aggregate(17, (h, k) => h * 31 + (int)k);
    }
}
