// Stand-in only: no such type in the game or engine. The host's record of what happened while
// the stand-in game ran (states entered, damage, buffs, projectiles, effects, log lines),
// written by the stand-ins and read by the example and the tests.
using System.Collections.Generic;
using System.Linq;

namespace StandIn
{
    public static class Report
    {
        public struct Entry
        {
            public float time;
            public string kind;
            public string text;

            public override string ToString() => $"{time,7:0.00}  {kind,-10} {text}";
        }

        public static readonly List<Entry> entries = new List<Entry>();

        public static void Add(string kind, string text)
        {
            entries.Add(new Entry { time = UnityEngine.Time.time, kind = kind, text = text });
        }

        public static IEnumerable<string> Of(string kind) => entries.Where(e => e.kind == kind).Select(e => e.text);

        public static void Clear() => entries.Clear();
    }
}
