/*
 * Writes server maps into one zip archive, a Map Pack, and reads them back. Save picks the
 * non-singleplayer maps that hold areas and copies their world-map and minimap trees under
 * maps/<n>/, with n counting from 1. It then writes a manifest.json whose entries carry the same
 * n. Peek and Open both run Check over every entry and then ReadManifest before anything is
 * extracted. Open unpacks into a new folder under PacksRoot and rebuilds each manifest entry as a
 * read-only GameCopy through MapScan.ScanMapFolder, and InFolder lists packs by peeking at each
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace ElteVel
{
    // A Map Pack is the backup: a single ordinary .zip with the extension .jrhmaps.  It
    // keeps the folder layout the maps have in a game copy (world map and minimap), plus
    // a manifest.json describing every map in it.
    //
    // Loading is checked: the whole archive is walked before a single byte of it is used
    // (only our own two top folders, a known file format, a sane size), then unpacked
    // into the folder Map Keeper keeps its Map Packs in, never outside it.
    public static class MapPack
    {
        public const string Ext = ".jrhmaps";
        /// <summary>
        /// Limit on the uncompressed size the archive declares for any one entry (64 MiB); a single
        /// larger entry makes Check reject the whole pack.
        /// </summary>
        public const long MaxFile = 64L * 1024 * 1024;
        /// <summary>
        /// Limit on the sum of the declared sizes of all checked entries (8 GiB).
        /// </summary>
        public const long MaxTotal = 8L * 1024 * 1024 * 1024;
        public const int MaxEntries = 200000;

        /// <summary>
        /// Area file names are two signed integers joined by an underscore, e.g. -3_12.zip. Save
        /// writes only this shape and Check accepts only this shape.
        /// </summary>
        private static readonly Regex AreaName = new Regex(@"^-?\d+_-?\d+\.zip$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Allowed entry paths are maps/, a map number of one to four digits, world-map or minimap,
        /// then any path without the listed characters. For example, maps/2/minimap/x/dim%0/a.txt
        /// passes and maps/2/other/a.txt does not.
        /// </summary>
        private static readonly Regex EntryOk = new Regex(@"^maps/\d{1,4}/(world-map|minimap)/[^:*?""<>|]+$");

        public static string PacksRoot
        {
            // The path is built from the LOCALAPPDATA value, and Open creates one subfolder here
            // for each pack it opens.
            get { return Path.Combine(Util.Env("LOCALAPPDATA"), @"ElteVel\Packs"); }
        }

        // ---------- save ----------

        // only server maps that hold at least one area are saved
        public static PackInfo Save(List<MapEntry> maps, string file, Action<string> progress)
        {
            Safety.CheckWritable(file);
            List<MapEntry> use = maps.Where(delegate (MapEntry m)
            {
                // Maps are left out when they are singleplayer, have only a minimap folder, or
                // have in-use multi-worlds that hold no area or cave area. Areas counts only the
                // multi-worlds still in use.
                return !m.Singleplayer && m.WorldMapPath != null && m.Areas + m.CaveAreas > 0;
            }).ToList();

            if (use.Count == 0)
                throw new InvalidOperationException("There are no server maps to save.");

            // The archive is built beside the target under a temporary name and moved over it only
            // once it is complete, so a failure while writing leaves any existing pack untouched.
            string temp = file + ".mk-tmp";
            // FileMode.CreateNew below throws if this file is already there, for example one left
            // behind by an earlier failed save.
            if (File.Exists(temp))
                File.Delete(temp);

            PackInfo info = new PackInfo();
            info.File = Path.GetFileName(file);
            info.Saved = DateTime.Now.ToString("s");
            info.Tool = "ElteVel " + Words.Version;

            using (FileStream fs = new FileStream(temp, FileMode.CreateNew))
            using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // i counts from 1 and is both the manifest's n and the maps/<n>/ folder name. Open
                // relies on the two matching, so they must change together.
                int i = 0;
                foreach (MapEntry m in use)
                {
                    i++;
                    if (progress != null) progress("Saving " + m.Display + " from " + m.Owner.Name + "...");

                    // Newest is written as a sortable timestamp, or null when no area or cache
                    // file supplied a time.
                    info.Maps.Add(new Dictionary<string, object>
                    {
                        { "n", i },
                        { "display", m.Display },
                        { "folder", m.Folder },
                        { "worldId", m.WorldId },
                        { "gameCopy", m.Owner.Name },
                        { "minecraft", m.Owner.McVersion },
                        { "areas", m.Areas },
                        { "caveAreas", m.CaveAreas },
                        { "waypoints", m.Waypoints.Count },
                        { "newest", m.Newest == DateTime.MinValue ? (string)null : m.Newest.ToString("s") }
                    });

                    // Only the world-map tree may add area zips; the minimap tree adds text files
                    // only.
                    AddTree(z, m.WorldMapPath, "maps/" + i + "/world-map/", true);
                    if (m.MinimapPath != null)
                        AddTree(z, m.MinimapPath, "maps/" + i + "/minimap/", false);
                }

                // The manifest is written last, after all map entries are in the archive.
                ZipArchiveEntry man = z.CreateEntry("manifest.json", CompressionLevel.Optimal);
                using (StreamWriter sw = new StreamWriter(man.Open(), new UTF8Encoding(false)))
                    sw.Write(Util.Json().Serialize(new Dictionary<string, object>
                    {
                        { "format", "jrhmaps" },
                        { "version", 1 },
                        { "saved", info.Saved },
                        { "tool", info.Tool },
                        { "maps", info.Maps.Cast<object>().ToList() }
                    }));
            }

            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
            // Bytes is the size of the finished pack on disk.
            info.Bytes = new FileInfo(file).Length;
            return info;
        }

        // area files and text files only, and never anything inside a cache folder
        private static void AddTree(ZipArchive z, string root, string prefix, bool worldMap)
        {
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // rel is the path below root, and parts includes the file name itself. So a file
                // whose own name starts with cache is skipped, as well as anything under a cache
                // folder.
                string rel = f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
                string[] parts = rel.Split(Path.DirectorySeparatorChar);

                // skip cache and caches folders wherever they appear
                if (parts.Any(delegate (string p) { return p.StartsWith("cache", StringComparison.OrdinalIgnoreCase); }))
                    continue;

                string name = Path.GetFileName(f);
                // Text files are kept from both trees, but area zips only from the world map, and
                // every other file is dropped. This is the same set of files Check accepts on
                // open.
                bool txt = name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                bool data = worldMap && AreaName.IsMatch(name);
                if (!txt && !data) continue;

                // Area files are already zip archives, so they are stored without further
                // compression.
                ZipArchiveEntry e = z.CreateEntry(prefix + rel.Replace('\\', '/'),
                    name.EndsWith(".zip") ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                // The file time goes into the entry so that Open can restore it, because the scan
                // takes Newest from file times.
                e.LastWriteTime = new DateTimeOffset(File.GetLastWriteTime(f));

                using (Stream s = e.Open())
                using (FileStream src = File.OpenRead(f))
                    src.CopyTo(s);
            }
        }

        // ---------- open ----------

        public static PackInfo Peek(string file)
        {
            // Only the manifest is read here; nothing is extracted.
            using (ZipArchive z = System.IO.Compression.ZipFile.OpenRead(file))
            {
                // Check runs first, so a pack with a bad entry is rejected even when its manifest
                // is fine.
                Check(z);
                PackInfo info = ReadManifest(z);
                info.File = Path.GetFileName(file);
                info.Bytes = new FileInfo(file).Length;
                return info;
            }
        }

        // throws InvalidDataException on anything this program did not write
        private static PackInfo ReadManifest(ZipArchive z)
        {
            ZipArchiveEntry e = z.GetEntry("manifest.json");
            // A manifest whose declared size is over 4 MiB is treated the same as a missing one.
            if (e == null || e.Length > 4 * 1024 * 1024)
                throw new InvalidDataException("This file is not a Map Pack (no manifest).");

            Dictionary<string, object> man;
            using (StreamReader sr = new StreamReader(e.Open(), Encoding.UTF8))
                man = Util.Json().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());

            if (Util.Str(man, "format") != "jrhmaps")
                throw new InvalidDataException("This file is not a Map Pack.");
            // The version is compared as text. Any value other than 1, including a missing one, is
            // refused with this message.
            if (Util.Str(man, "version") != "1")
                throw new InvalidDataException("This Map Pack was made by a newer Map Keeper. Update Map Keeper on this computer.");

            PackInfo info = new PackInfo();
            info.Saved = Util.Str(man, "saved");
            info.Tool = Util.Str(man, "tool");

            object arr;
            // Maps are kept only when they come back as an ArrayList. Items that are not objects
            // are dropped, and a missing list gives a pack with no maps.
            if (man.TryGetValue("maps", out arr) && arr is System.Collections.ArrayList)
                foreach (object o in (System.Collections.ArrayList)arr)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d != null) info.Maps.Add(d);
                }

            return info;
        }

        // the whole archive is walked before a single byte of it is used
        private static void Check(ZipArchive z)
        {
            // The entry count is checked first, which bounds the walk below.
            if (z.Entries.Count > MaxEntries)
                throw new InvalidDataException("This Map Pack has too many files.");

            long total = 0;
            foreach (ZipArchiveEntry e in z.Entries)
            {
                string n = e.FullName;
                // The manifest and folder entries are the only ones exempt from the path and name
                // rules.
                if (n == "manifest.json" || n.EndsWith("/")) continue;

                // Backslashes, .. sequences and leading slashes are refused outright, before the
                // pattern is tried.
                if (n.Contains("\\") || n.Contains("..") || n.StartsWith("/")
                    || !EntryOk.IsMatch(n))
                    throw new InvalidDataException("This Map Pack holds a file in an unexpected place (" + n + "). It was not opened.");

                string name = n.Substring(n.LastIndexOf('/') + 1);
                if (!name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    && !AreaName.IsMatch(name))
                    throw new InvalidDataException("This Map Pack holds an unexpected file (" + name + "). It was not opened.");

                // These are the sizes the archive declares for each entry. One entry over MaxFile,
                // or a running total over MaxTotal, stops the check.
                if (e.Length > MaxFile)
                    throw new InvalidDataException("This Map Pack holds a file that is too big (" + name + ").");

                total += e.Length;
                if (total > MaxTotal)
                    throw new InvalidDataException("This Map Pack is too big.");
            }
        }

        // unpacks into the Map Keeper folder and builds one read-only GameCopy per map
        // inside it, so the maps can be looked at in place and copied out as usual
        public static List<GameCopy> Open(string file)
        {
            string dest;
            PackInfo info;
            using (ZipArchive z = System.IO.Compression.ZipFile.OpenRead(file))
            {
                Check(z);
                info = ReadManifest(z);

                // The folder name is the opening time to the second, plus the pack name with
                // anything other than word characters, hyphens and spaces turned into underscores.
                // For example, the name part of my maps!.jrhmaps becomes my maps_.
                dest = Path.Combine(PacksRoot, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " "
                    + Regex.Replace(Path.GetFileNameWithoutExtension(file), @"[^\w\- ]", "_"));
                Directory.CreateDirectory(dest);

                // root ends with a separator, so the prefix test below cannot accept a sibling
                // folder whose name merely begins with dest's name.
                string root = Util.Full(dest) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    if (e.FullName == "manifest.json" || e.FullName.EndsWith("/")) continue;
                    // Each target is resolved to a full path and must stay inside dest. If it does
                    // not, the throw comes after earlier entries have already been extracted.
                    string to = Util.Full(Path.Combine(dest, e.FullName.Replace('/', '\\')));
                    if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("unexpected place: " + e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // Overwrite is false, so a second entry with the same path throws.
                    e.ExtractToFile(to, false);
                    // Restoring the saved time keeps each map's Newest as it was when the pack was
                    // saved.
                    File.SetLastWriteTime(to, e.LastWriteTime.LocalDateTime);
                }
            }

            // the scanning happens after the zip has been closed
            List<GameCopy> made = new List<GameCopy>();
            DateTime saved;
            // If saved cannot be parsed, it stays DateTime.MinValue.
            DateTime.TryParse(info.Saved, out saved);

            foreach (Dictionary<string, object> d in info.Maps)
            {
                string n = Util.Str(d, "n");
                string folder = Util.Str(d, "folder") ?? "";
                string display = Util.Str(d, "display") ?? folder;
                // Only n values of one to four digits, matching the folders Check allows, are
                // scanned; other manifest entries are skipped.
                if (!Regex.IsMatch(n ?? "", @"^\d{1,4}$")) continue;

                GameCopy g = new GameCopy();
                g.Launcher = "Map Pack";
                g.ReadOnly = true;
                // GameDir points at maps/<n>, so each map becomes its own read-only copy.
                g.GameDir = Path.Combine(dest, "maps", n);
                g.Name = "Map Pack \"" + Path.GetFileName(file) + "\" (" + (Util.Str(d, "gameCopy") ?? "?")
                    + ", saved " + Util.When(saved) + ")";
                g.McVersion = Util.Str(d, "minecraft");
                g.LastPlayed = saved;

                // A missing minimap folder leaves MinimapPath null. The scan runs while
                // Singleplayer is still false, so a dimension folder's own map is listed only when
                // it has area zips or a cache_1 folder.
                MapEntry m = MapScan.ScanMapFolder(Path.Combine(dest, "maps", n, "world-map"),
                    Path.Combine(dest, "maps", n, "minimap"), display, g);
                // ScanMapFolder sets Folder to the last path segment, world-map, so the folder
                // name saved in the manifest is put back.
                m.Folder = folder;
                m.Singleplayer = false;
                g.Maps.Add(m);
                made.Add(g);
            }

            return made;
        }

        public static List<PackInfo> InFolder(string dir)
        {
            List<PackInfo> all = new List<PackInfo>();
            // Files are listed newest first, by last write time.
            foreach (string f in Util.Files(dir, "*" + Ext).OrderByDescending(File.GetLastWriteTime))
            {
                try
                {
                    PackInfo info = Peek(f);
                    // Peek stores only the file name; this list keeps the full path.
                    info.File = f;
                    all.Add(info);
                }
                catch (Exception ex)
                {
                    // A pack that fails any check stays in the list, with the reason in Tool and
                    // no Saved time.
                    all.Add(new PackInfo { File = f, Saved = null, Tool = "not a usable Map Pack: " + ex.Message });
                }
            }
            return all;
        }
    }
}
