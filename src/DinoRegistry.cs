/*
 * Lock-guarded set of live dino characters, which patches query to decide whether a character is a
 * dino; Snapshot returns a copy so callers can iterate while registrations change.
 */
using System.Collections.Generic;

namespace DinoValheim
{
    internal static class DinoRegistry
    {
        public const string PrefabName = "BabyDino";
        public const string NameToken = "$creature_babydino";
        public const string DisplayName = "Little Baby Dino";

        private static readonly HashSet<Character> Live = new HashSet<Character>();

        /// <summary>
        /// Null is ignored, and a repeated registration has no effect because the store is a set.
        /// </summary>
        public static void Register(Character c) { if (c == null) return; lock (Live) Live.Add(c); }
        public static void Unregister(Character c) { if (c == null) return; lock (Live) Live.Remove(c); }

        public static List<Character> Snapshot()
        {
            lock (Live) return new List<Character>(Live);
        }

        public static bool IsDino(Character c) => c != null && Live.Contains(c);
        public static int Count => Live.Count;
    }
}
