/*
 * Reads a game copy's map folders into the GameCopy, MapEntry, DimEntry and MwEntry model.
 * ScanGameCopy looks in both the current and the old folder layouts, and ScanRoot pairs world-map
 * and minimap folders by name. ScanWorldMap splits each map into dimensions and multi-worlds,
 * ScanMw counts their area, cave and cache files, and ScanMinimap reads the default world id and
 * the waypoints. ScanMapFolder runs the same two scans on a single pair of folders, as
 * MapPack.Open does for each unpacked map. Region versions are read only when readVersions is
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElteVel
{
    // finds every map in a game copy, and says what is in it.
    //
    // Nothing here writes, and nothing here deletes.
    public static class MapScan
    {
        /// <summary>
        /// Null gives "?". A leading dim% is stripped and the known ids get plain names. A mod$name
        /// id becomes the name with spaces for underscores and a capital first letter, e.g.
        /// dim%somemod$deep_caves gives Deep caves (somemod). Anything else, including an id
        /// starting with $, comes back as is, without dim%.
        /// </summary>
        public static string PlainDimension(string folder)
        {
            if (folder == null) return "?";
            string f = folder;
            if (f.StartsWith("dim%")) f = f.Substring(4);

            if (f == "null" || f == "0" || f == "minecraft$overworld") return "Overworld";
            if (f == "DIM-1" || f == "-1" || f == "minecraft$the_nether") return "Nether";
            if (f == "DIM1" || f == "1" || f == "minecraft$the_end") return "The End";

            int t = f.IndexOf('$');
            if (t > 0)
            {
                string mod = f.Substring(0, t);
                string desc = f.Substring(t + 1).Replace('_', ' ');
                if (desc.Length > 0) desc = char.ToUpper(desc[0]) + desc.Substring(1);
                return desc + " (" + mod + ")";
            }
            return f;
        }

        // ^us^ stands for an underscore in a folder name
        public static string Unescape(string s)
        {
            return s.Replace("^us^", "_");
        }

        /// <summary>
        /// Any folder not starting with Multiplayer_ counts as singleplayer. For example,
        /// Multiplayer_my^us^server gives my_server with singleplayer false.
        /// </summary>
        public static string DisplayName(string folder, out bool singleplayer)
        {
            singleplayer = !folder.StartsWith("Multiplayer_", StringComparison.OrdinalIgnoreCase);
            return Unescape(singleplayer ? folder : folder.Substring("Multiplayer_".Length));
        }

        // a region file starts with 0xFF and two 16-bit numbers: the version "major.minor"
        public static string RegionVersion(string zipPath)
        {
            // Only the region.xaero entry inside the area zip is read. The result becomes a key in
            // MwEntry.Versions: no-region, old for a short or unmarked header, unreadable on any
            // exception, and otherwise major.minor.
            try
            {
                using (ZipArchive ar = ZipFile.OpenRead(zipPath))
                {
                    ZipArchiveEntry e = ar.GetEntry("region.xaero");
                    if (e == null) return "no-region";
                    using (Stream s = e.Open())
                    {
                        byte[] buf = new byte[5];
                        int read = 0;
                        // Read may return fewer bytes than asked for, so the loop repeats until
                        // five bytes arrive or the stream ends.
                        while (read < 5)
                        {
                            int n = s.Read(buf, read, 5 - read);
                            if (n <= 0) break;
                            read += n;
                        }
                        if (read < 5 || buf[0] != 0xFF) return "old";
                        // Both numbers are big-endian; for example, the bytes FF 00 01 00 03 give
                        // 1.3.
                        int major = (buf[1] << 8) | buf[2];
                        int minor = (buf[3] << 8) | buf[4];
                        return major + "." + minor;
                    }
                }
            }
            catch { return "unreadable"; }
        }

        public static void ScanGameCopy(GameCopy g, bool readVersions)
        {
            // Maps is cleared so that a rescan replaces the list. Both layouts add to it, and a
            // folder present in both gives two entries that Layout tells apart in Key.
            g.Maps.Clear();
            string root = Path.Combine(g.GameDir, "xaero");
            ScanRoot(g, Path.Combine(root, "world-map"), Path.Combine(root, "minimap"), "current", readVersions);
            ScanRoot(g, Path.Combine(g.GameDir, "XaeroWorldMap"), Path.Combine(g.GameDir, "XaeroWaypoints"), "old", readVersions);
            // Waypoint backup folders are only noted, never scanned as maps.
            foreach (string w in Util.Dirs(g.GameDir))
            {
                string nm = Path.GetFileName(w);
                if (nm.StartsWith("XaeroWaypoints_BACKUP", StringComparison.OrdinalIgnoreCase))
                    g.Notes.Add("Xaero's own waypoint backup '" + nm + "' (left alone)");
            }
        }

        private static void ScanRoot(GameCopy g, string wm, string mm, string layout, bool readVersions)
        {
            // Folder names from both trees are merged case-insensitively and sorted. A map with
            // only a world-map or only a minimap folder still gets one entry, with the other path
            // left null.
            SortedSet<string> folders = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in Util.Dirs(wm)) folders.Add(Path.GetFileName(f));
            // The minimap's backup folder is not treated as a map.
            foreach (string f in Util.Dirs(mm))
                if (!Path.GetFileName(f).Equals("backup", StringComparison.OrdinalIgnoreCase))
                    folders.Add(Path.GetFileName(f));

            foreach (string folder in folders)
            {
                MapEntry m = new MapEntry();
                m.Owner = g;
                m.Folder = folder;
                bool sp;
                m.Display = DisplayName(folder, out sp);
                m.Singleplayer = sp;
                m.Layout = layout;

                string wmPath = Path.Combine(wm, folder);
                string mmPath = Path.Combine(mm, folder);
                if (Directory.Exists(wmPath))
                {
                    m.WorldMapPath = wmPath;
                    ScanWorldMap(m, readVersions);
                }
                if (Directory.Exists(mmPath))
                {
                    m.MinimapPath = mmPath;
                    ScanMinimap(m);
                }
                g.Maps.Add(m);
            }
        }

        // a map from a Map Pack, or any loose map folder
        public static MapEntry ScanMapFolder(string worldMapFolder, string minimapFolder,
            string display, GameCopy owner)
        {
            // With no owner, a new GameCopy named after display is made, with its GameDir set to
            // the world-map folder. Folder is always the last segment of the world-map path.
            MapEntry m = new MapEntry
            {
                Owner = owner ?? new GameCopy { Name = display, GameDir = worldMapFolder, Launcher = "Map Pack" },
                Folder = Path.GetFileName(worldMapFolder),
                Display = display
            };

            if (worldMapFolder != null && Directory.Exists(worldMapFolder))
            {
                m.WorldMapPath = worldMapFolder;
                ScanWorldMap(m, false);
            }
            if (minimapFolder != null && Directory.Exists(minimapFolder))
            {
                m.MinimapPath = minimapFolder;
                ScanMinimap(m);
            }
            return m;
        }

        private static void ScanWorldMap(MapEntry m, bool readVersions)
        {
            foreach (string dim in Util.Dirs(m.WorldMapPath))
            {
                DimEntry d = new DimEntry();
                d.Folder = Path.GetFileName(dim);
                d.Plain = PlainDimension(d.Folder);

                List<string> used = new List<string>();
                // MWName lines name the multi-world folders still in use, and only the text
                // between the first and second colon is kept. dimensionTypeId: is 16 characters,
                // so the type id is the rest of that line.
                string cfg = Util.ReadText(Path.Combine(dim, "dimension_config.txt"));
                if (cfg != null)
                    foreach (string line in cfg.Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.StartsWith("MWName:"))
                        {
                            string[] p = t.Split(':');
                            if (p.Length >= 2) used.Add(p[1]);
                        }
                        if (t.StartsWith("dimensionTypeId:")) d.TypeId = t.Substring(16);
                    }

                // Subfolders whose names start with mw or cm$ (case-sensitive) are multi-worlds;
                // others, such as cache or caves folders, are not.
                List<string> mws = Util.Dirs(dim).Where(delegate (string s)
                {
                    string nm = Path.GetFileName(s);
                    return nm.StartsWith("mw", StringComparison.Ordinal) || nm.StartsWith("cm$", StringComparison.Ordinal);
                }).ToList();

                // The dimension folder itself becomes an entry with an empty Folder when the map
                // is singleplayer or the folder holds zips or a cache_1 folder. That entry always
                // counts as in use.
                if (m.Singleplayer || Util.Files(dim, "*.zip").Any() || Directory.Exists(Path.Combine(dim, "cache_1")))
                    d.Maps.Add(ScanMw(dim, "", true, readVersions));

                foreach (string mw in mws)
                {
                    string nm = Path.GetFileName(mw);
                    // mw$default is always in use. Any other multi-world is in use only when
                    // dimension_config.txt lists it; otherwise it appears in Orphans and is left
                    // out of Areas.
                    bool inUse = nm == "mw$default" || used.Contains(nm);
                    MwEntry e = ScanMw(mw, nm, inUse, readVersions);
                    e.Display = nm == "mw$default" ? "Default" : nm;
                    d.Maps.Add(e);
                }
                m.Dims.Add(d);
            }
        }

        private static MwEntry ScanMw(string path, string folder, bool used, bool readVersions)
        {
            MwEntry e = new MwEntry { Folder = folder, Path = path, UsedByXaero = used };
            e.Display = folder;

            // Only top-level zips named like areas are counted. Each one can move Newest, and when
            // readVersions is set each one is opened to tally its region version.
            foreach (string z in Util.Files(path, "*.zip"))
            {
                if (AreaName.IsMatch(Path.GetFileName(z)))
                {
                    e.Areas++;
                    e.AreaFiles.Add(z);
                    DateTime t = File.GetLastWriteTime(z);
                    if (t > e.Newest) e.Newest = t;
                    if (readVersions)
                    {
                        string v = RegionVersion(z);
                        int n; e.Versions.TryGetValue(v, out n);
                        e.Versions[v] = n + 1;
                    }
                }
            }

            // Cave areas sit one band folder down under caves. They are stored as paths relative
            // to the multi-world folder and, unlike areas, do not move Newest.
            foreach (string band in Util.Dirs(Path.Combine(path, "caves")))
                foreach (string z in Util.Files(band, "*.zip"))
                    if (AreaName.IsMatch(Path.GetFileName(z)))
                    {
                        e.CaveAreas++;
                        e.CaveFiles.Add("caves\\" + Path.GetFileName(band) + "\\" + Path.GetFileName(z));
                        if (readVersions)
                        {
                            string v = RegionVersion(z);
                            int n; e.Versions.TryGetValue(v, out n);
                            e.Versions[v] = n + 1;
                        }
                    }

            // every folder whose name starts with "cache" is counted
            foreach (string sub in Util.Dirs(path))
            {
                if (!Path.GetFileName(sub).StartsWith("cache", StringComparison.OrdinalIgnoreCase)) continue;
                // A cache folder that cannot be listed adds nothing, and the scan goes on.
                try { e.Caches += Directory.GetFiles(sub, "*", SearchOption.AllDirectories).Length; }
                catch { }
            }
            // The .xwmc files directly in cache_1 set Newest only when no area zip gave a time.
            if (e.Newest == DateTime.MinValue)
                foreach (string z in Util.Files(Path.Combine(path, "cache_1"), "*.xwmc"))
                {
                    DateTime t = File.GetLastWriteTime(z);
                    if (t > e.Newest) e.Newest = t;
                }
            return e;
        }

        private static void ScanMinimap(MapEntry m)
        {
            // defaultMultiworldId: is 20 characters, so the id is the trimmed rest of the line.
            // When several lines match, the last one wins.
            string cfg = Util.ReadText(Path.Combine(m.MinimapPath, "config.txt"));
            if (cfg != null)
                foreach (string line in cfg.Split('\n'))
                    if (line.StartsWith("defaultMultiworldId:"))
                        m.WorldId = line.Substring(20).Trim();

            foreach (string dim in Util.Dirs(m.MinimapPath))
            {
                string d = Path.GetFileName(dim);
                // Only dim% folders are searched for waypoints, and each .txt file in them is read
                // line by line.
                if (!d.StartsWith("dim%")) continue;
                foreach (string file in Util.Files(dim, "*.txt"))
                {
                    string text = Util.ReadText(file);
                    if (text == null) continue;
                    foreach (string line in text.Split('\n'))
                    {
                        // The trailing \r is removed, so Line holds the text without its line
                        // break.
                        string l = line.TrimEnd('\r');
                        if (!l.StartsWith("waypoint:")) continue;
                        // Fields are separated by colons: the name is second, and x, y and z are
                        // the fourth to sixth. For example, waypoint:Home:H:10:64:-20 gives X 10,
                        // Y 64, Z -20. With fewer than six fields, or a field that does not parse,
                        // the coordinate stays 0.
                        string[] p = l.Split(':');
                        Waypoint w = new Waypoint { Dim = d, File = Path.GetFileName(file), Line = l,
                            Name = p.Length > 1 ? p[1] : "" };
                        if (p.Length > 5)
                        {
                            int.TryParse(p[3], out w.X);
                            int.TryParse(p[4], out w.Y);
                            int.TryParse(p[5], out w.Z);
                        }
                        // The death point key is replaced by a readable name.
                        if (w.Name == "gui.xaero_deathpoint") w.Name = "Death point";
                        m.Waypoints.Add(w);
                    }
                }
            }
        }

        /// <summary>
        /// Same name shape as MapPack.AreaName: two signed integers joined by an underscore,
        /// case-insensitive. The capture groups are not read anywhere in this class.
        /// </summary>
        private static readonly Regex AreaName = new Regex(@"^(-?\d+)_(-?\d+)\.zip$", RegexOptions.IgnoreCase);
    }
}
