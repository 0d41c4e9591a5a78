/*
 * Turns game copies and map entries into the plain-language strings shown to the user. Line builds
 * one entry from Title, Worlds and Explored plus optional pieces, all joined by " · ", while
 * Versions totals the per-format counts of every map under a map entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteVel
{
    public static class Words
    {
        public const string Credit = "Works with Xaero's Minimap and World Map by xaero96. Not made or endorsed by Xaero.";
        public const string Author = "Made by BELTATRA (Alex Sample)";
        public const string Version = "1.0.0";

        // "<name>  (<launcher>, Minecraft <version>, last played <when>)"
        public static string GameCopyLine(GameCopy g)
        {
            List<string> bits = new List<string>();
            // The launcher is always added, while the version is skipped when empty and the time
            // when it equals DateTime.MinValue, so with neither known the line reads "<name>
            // (<launcher>)".
            bits.Add(g.Launcher);
            if (!string.IsNullOrEmpty(g.McVersion)) bits.Add("Minecraft " + g.McVersion);
            if (g.LastPlayed != DateTime.MinValue) bits.Add("last played " + Util.When(g.LastPlayed));
            return g.Name + "  (" + string.Join(", ", bits) + ")";
        }

        // the worlds a map holds: Overworld, Nether and The End first, then the rest by name
        public static string Worlds(MapEntry m)
        {
            List<string> used = m.Dims.Where(d => d.Maps.Any(x => x.UsedByXaero && (x.Areas > 0 || x.Caches > 0)))
                                      .Select(d => d.Plain).Distinct().ToList();
            // When no dimension has a map flagged UsedByXaero holding areas or caches, every
            // dimension's name is listed instead; only with no dimensions at all does the result
            // read "no worlds yet".
            if (used.Count == 0) used = m.Dims.Select(d => d.Plain).Distinct().ToList();
            // For example, "Custom", "The End" and "Overworld" come out as "Overworld, The End,
            // Custom".
            used = used.OrderBy(x => x == "Overworld" ? 0 : x == "Nether" ? 1 : x == "The End" ? 2 : 3).ThenBy(x => x).ToList();
            return used.Count == 0 ? "no worlds yet" : string.Join(", ", used);
        }

        // "Server <address>" or "Single-player world "<name>""
        public static string Title(MapEntry m)
        {
            if (m.Singleplayer) return "Single-player world \"" + m.Display + "\"";
            return "Server " + m.Display;
        }

        // "3 map areas explored (each 512 x 512 blocks)"; single-player maps have nothing to keep
        public static string Explored(MapEntry m)
        {
            // Single-player is checked first, so its area counts are never reported.
            if (m.Singleplayer) return "Redrawn from your world by itself, nothing to keep";
            int n = m.Areas;
            if (n == 0) return "nothing explored yet";
            // The cave part is appended only when CaveAreas is above zero.
            return Util.Plural(n, "map area", "map areas") + " explored (each 512 x 512 blocks)" + (m.CaveAreas > 0 ? ", plus " + Util.Plural(m.CaveAreas, "cave map area", "cave map areas") : "");
        }

        // one memory line for the list
        public static string Line(MapEntry m)
        {
            string s = Title(m) + " · " + m.Owner.Name + (string.IsNullOrEmpty(m.Owner.McVersion) ? "" : " (Minecraft " + m.Owner.McVersion + ")")
                     + " · " + Worlds(m) + " · " + Explored(m);
            // The last-explored time and waypoint count appear only when present, the layout note
            // only for the exact value "old", and each orphan folder adds its own segment.
            DateTime newest = m.Newest;
            if (newest != DateTime.MinValue) s += " · last explored " + Util.When(newest);
            if (m.Waypoints.Count > 0) s += " · " + Util.Plural(m.Waypoints.Count, "waypoint", "waypoints");
            if (m.Layout == "old") s += " · old Xaero folder (before Aug 2024)";
            foreach (MwEntry o in m.Orphans) s += " · folder \"" + o.Folder + "\" is not used by Xaero, left alone";
            return s;
        }

        // "format v6: 103" joined
        public static string Versions(MapEntry m)
        {
            Dictionary<string, int> all = new Dictionary<string, int>();
            foreach (DimEntry d in m.Dims)
                foreach (MwEntry x in d.Maps)
                    foreach (KeyValuePair<string, int> v in x.Versions)
                    { int was; all.TryGetValue(v.Key, out was); all[v.Key] = was + v.Value; }
            return string.Join(", ", all.OrderBy(k => k.Key).Select(k => "format " + k.Key + ": " + k.Value));
        }
    }
}
