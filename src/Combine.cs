/*
 * Run checks the output folder and the pieces and refuses anything it can't merge before it writes
 * anything. It then walks every dimension, every layer (the surface and each cave folder) and
 * every area file name, and hands the matching files, newest first, to CombineArea. CombineArea
 * either copies a single file or builds and proves a union, using SameChunk for the per-tile
 * comparison, and falls back to a whole copy if the proof fails. Config files and waypoint lists
 * are taken from the pieces in the same newest-first order, so the newest piece that has a file
 * wins. Every count, note and failed proof goes into one CombineReport, which Run returns and
 * partly saves as combine.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElteVel
{
    // ===================================================================
    //  Combine several map copies of one world into a single new copy.
    //
    //  Everything runs on a list of map pieces that must all be judged to
    //  be the same world.  For every area (one map file) the union of the
    //  tiles is built, the newest piece taking precedence per tile.
    //
    //  A union is only kept when the union, re-read from disk, still holds
    //  every tile of every piece, carries each tile taken from a piece
    //  unchanged, and holds exactly as many tiles as were written.
    //  If an area's union can't be proven, the newest piece is copied
    //  unchanged instead.
    // ===================================================================

    public class CombineReport
    {
        public string OutFolder;
        public string Format;            // 8.8 or 7.8
        /// <summary>
        /// AreasCopied counts areas with a single source, AreasCombined those whose union passed
        /// the proof, and AreasKeptNewer those whose proof failed; cave areas go only into
        /// CaveAreas, never into Areas.
        /// </summary>
        public int Areas, AreasCombined, AreasCopied, AreasKeptNewer, CaveAreas;
        /// <summary>
        /// TilesBefore adds up every piece's own count, so a tile held by three pieces adds three;
        /// TilesAfter adds up what each written area holds, cave areas included.
        /// </summary>
        public long TilesBefore, TilesAfter, TilesUnion;   // union = tiles known to at least one piece
        /// <summary>
        /// WaypointsBefore counts every waypoint line read, WaypointDuplicates those dropped as
        /// exact repeats within the same dimension file, and WaypointsAfter those written.
        /// </summary>
        public int WaypointsBefore, WaypointsAfter, WaypointDuplicates;
        /// <summary>
        /// Starts true and is only ever set to false, by a failed copy check or a failed union
        /// proof.
        /// </summary>
        public bool ProofOk = true;
        public List<string> Notes = new List<string>();
        public List<string> Problems = new List<string>();   // merges that couldn't be proven
        /// <summary>
        /// Surface tiles written, keyed by the plain dimension name; cave tiles are not added here.
        /// </summary>
        public Dictionary<string, long> TilesPerWorld = new Dictionary<string, long>();
    }

    public static class Combine
    {
        // ---- the proof ---------------------------------------------------
        //
        // SAME compares
        //   - the trailer exactly;
        //   - pixels, pixel state, extra byte, biome - exactly;
        //   - overlays - same overlay and same state on every pixel;
        //   - nothing else: each pixel's counters are allowed to differ.

        public static MwEntry MainMap(DimEntry d)
        {
            // Only maps marked as used by Xaero that hold at least one surface or cave area are
            // candidates.
            List<MwEntry> used = d.Maps.Where(m => m.UsedByXaero && (m.Areas > 0 || m.CaveAreas > 0)).ToList();
            // A default map wins, whether its folder is named mw$default or is empty.
            MwEntry def = used.FirstOrDefault(m => m.Folder == "mw$default" || m.Folder == "");
            if (def != null) return def;
            return used.Count == 1 ? used[0] : null;   // more than one carries surface - no safe guess
        }

        /// <summary>
        /// Both chunks are read as 256 pixels, compared index by index.
        /// </summary>
        public static bool SameChunk(Chunk x, Chunk y)
        {
            if (!x.Trailer.SequenceEqual(y.Trailer)) return false;
            for (int i = 0; i < 256; i++)
            {
                Pixel p = x.Pixels[i], q = y.Pixels[i];
                if (p.Flags != q.Flags || p.State != q.State || p.Extra != q.Extra || p.Biome != q.Biome)
                    return false;
                // A null overlay array counts as empty, so null and zero-length overlays compare
                // equal.
                int np = p.Overlays == null ? 0 : p.Overlays.Length;
                int nq = q.Overlays == null ? 0 : q.Overlays.Length;
                if (np != nq) return false;
                // Overlays are matched by position, so the same overlays in another order make the
                // chunks differ.
                for (int k = 0; k < np; k++)
                    if (p.Overlays[k].Flags != q.Overlays[k].Flags || p.Overlays[k].State != q.Overlays[k].State)
                        return false;
                // counters are allowed to differ
            }
            return true;
        }

        public static string FormatFor(string mcVersion)
        {
            if (string.IsNullOrEmpty(mcVersion)) return null;
            // Only the first digits-dot-digits pair is read, so "26.3.1" reads as 26.3, and a
            // string without such a pair gives null.
            Match m = Regex.Match(mcVersion, @"(\d+)\.(\d+)");
            if (!m.Success) return null;
            int major = int.Parse(m.Groups[1].Value);
            int minor = int.Parse(m.Groups[2].Value);
            // Examples: "26.3", "26.10" and "27.0" give 8.8, "26.2" gives 7.8, and "1.21.4" reads as
            // 1.21 and gives 7.8.
            if (major >= 26) return major > 26 || minor >= 3 ? "8.8" : "7.8";   // 26.3 and every later build carries the 8.8 format
            return "7.8";   // everything before 26.3
        }

        // ---- public ------------------------------------------------------

        public static CombineReport Run(List<MapEntry> pieces, string outFolder, string targetFormat, Action<string> progress)
        {
            CombineReport rep = new CombineReport { OutFolder = outFolder, Format = targetFormat };
            // Every refusal below throws before this method creates the output folders or writes
            // any file.
            if (Directory.Exists(outFolder) && Directory.EnumerateFileSystemEntries(outFolder).Any())
                throw new InvalidOperationException("The output folder is not empty.");
            Safety.CheckWritable(outFolder);
            // A piece without a world map is located by its minimap path, and one with neither is
            // checked against "?".
            foreach (MapEntry p in pieces)
                if (Util.IsInside(outFolder, p.WorldMapPath ?? p.MinimapPath ?? "?"))
                    throw new InvalidOperationException("Output can't be inside a piece.");
            if (pieces.Any(p => p.Singleplayer))
                throw new InvalidOperationException("Single-player worlds are redrawn from the world itself; there is nothing to combine.");

            // --- check every pair of pieces is the same world -------------
            Dictionary<string, Region> cache = new Dictionary<string, Region>(StringComparer.OrdinalIgnoreCase);
            // Every pair is judged, n·(n-1)/2 times for n pieces (3 judgements for 3 pieces). Only
            // a Different verdict stops the run. One cache is passed to every Judge call and is
            // cleared once all pairs are done.
            for (int i = 0; i < pieces.Count; i++)
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    PairResult jr = Grouper.Judge(pieces[i], pieces[j], cache);
                    if (jr.Verdict == Verdict.Different)
                        throw new InvalidOperationException("\"" + pieces[i].Display + "\" and \"" + pieces[j].Display + "\" are different worlds (" + jr.Why + "). They can't be combined. Nothing was changed.");
                }
            cache.Clear();   // keep memory bounded

            string wmOut = Path.Combine(outFolder, "world-map");
            string mmOut = Path.Combine(outFolder, "minimap");

            // --- surface map: for every dimension, merge the main maps ----
            List<MapEntry> order = pieces.OrderByDescending(p => p.Newest).ToList();
            // Dimension folders are gathered from all pieces, case-insensitively, even when only
            // one piece has a given dimension.
            List<string> dims = order.SelectMany(p => p.Dims.Select(d => d.Folder)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (MapEntry p in order)
                foreach (DimEntry d in p.Dims)
                {
                    // Pieces whose dimension has no clear main map are skipped here and add no
                    // areas to that dimension below.
                    MwEntry main = MainMap(d);
                    if (main == null) continue;
                    // every map file of the main map must be in a known format that fits the target
                    foreach (string f in main.AreaFiles.Concat(main.CaveFiles.Select(c => Path.Combine(main.Path, c))))
                    {
                        string v = MapScan.RegionVersion(f);
                        if (!Region.Proven.Contains(v)) throw new InvalidOperationException("A map file uses a format this version of Map Keeper doesn't know yet (" + v + "). Nothing was changed.");
                        if (targetFormat == "7.8" && v == "8.8")
                            throw new InvalidOperationException("This map holds pieces from Minecraft 26.3 or newer. They can't be put into an older game copy. Nothing was changed.");
                    }
                    // Maps other than the main one are only reported, never merged.
                    foreach (MwEntry m in d.Maps.Where(m => m != main && (m.Areas > 0 || m.CaveAreas > 0)))
                        rep.Notes.Add("Not combined: the extra map \"" + m.Folder + "\" in " + d.Plain + " of " + p.Display + " (" + p.Owner.Name + ")" + (m.UsedByXaero ? "" : ", not used by Xaero") + ". It stays where it is.");
                }

            Directory.CreateDirectory(wmOut);
            Directory.CreateDirectory(mmOut);

            // ---- the surface, then each dimension's own caves, getting the same
            // union proof.

            foreach (string dim in dims)
            {
                // Holders keep the newest-first order of the pieces, with at most one main map per
                // piece.
                List<KeyValuePair<MapEntry, MwEntry>> holders = new List<KeyValuePair<MapEntry, MwEntry>>();
                foreach (MapEntry p in order)
                {
                    DimEntry d = p.Dims.FirstOrDefault(x => x.Folder.Equals(dim, StringComparison.OrdinalIgnoreCase));
                    MwEntry m = d == null ? null : MainMap(d);
                    if (m != null) holders.Add(new KeyValuePair<MapEntry, MwEntry>(p, m));
                }
                string dimOut = Path.Combine(wmOut, dim);
                string outDef = Path.Combine(dimOut, "mw$default");
                // Whatever the source map folders are called, a dimension's output always goes
                // into mw$default.
                Directory.CreateDirectory(outDef);
                // The newest piece that has a dimension_config.txt for this dimension supplies it,
                // even when no piece has a main map there.
                foreach (MapEntry p in order)
                {
                    string dc = p.WorldMapPath == null ? null : Path.Combine(p.WorldMapPath, dim, "dimension_config.txt");
                    if (dc != null && File.Exists(dc)) { File.Copy(dc, Path.Combine(dimOut, "dimension_config.txt")); break; }
                }
                if (holders.Count == 0) continue;

                // what is there at all: the surface (layer "") plus every cave folder any holder has
                List<string> layers = new List<string> { "" };
                // Cave layers are the distinct directory parts of the cave file entries, sorted
                // after the surface, so the surface is always handled first.
                layers.AddRange(holders.SelectMany(s => s.Value.CaveFiles.Select(c => Path.GetDirectoryName(c))).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
                foreach (string layer in layers)
                {
                // Area file names from all holders are merged case-insensitively and handled in
                // sorted order, and each name becomes one output file.
                SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<MapEntry, MwEntry> kv in holders)
                    foreach (string f in AreaFilesIn(kv.Value, layer)) names.Add(Path.GetFileName(f));
                string outHere = layer == "" ? outDef : Path.Combine(outDef, layer);
                Directory.CreateDirectory(outHere);
                foreach (string name in names)
                {
                    // every file carrying this name, newest first
                    List<string> have = holders.Select(s => Path.Combine(layer == "" ? s.Value.Path : Path.Combine(s.Value.Path, layer), name))
                                               .Where(File.Exists).OrderByDescending(File.GetLastWriteTime).ToList();
                    // The list of files above is sorted by each file's own last write time, not by
                    // the piece's Newest value, so have[0] is the newest copy of this area and
                    // wins in CombineArea.
                    if (progress != null) progress(MapScan.PlainDimension(dim) + (layer == "" ? "" : " caves") + ": map area " + name.Replace(".zip", "")
                        + (have.Count > 1 ? " (combining " + have.Count + " pieces)" : ""));
                    string dest = Path.Combine(outHere, name);
                    // CombineArea returns the tile count actually written, which is the newest
                    // copy's own count when the proof fails.
                    long tiles = CombineArea(have, dest, targetFormat, rep);
                    rep.TilesAfter += tiles;
                    // Only surface areas add to Areas and TilesPerWorld; cave areas raise only
                    // CaveAreas, while TilesAfter takes both.
                    if (layer == "")
                    {
                        rep.Areas++;
                        string pd = MapScan.PlainDimension(dim);
                        long old; rep.TilesPerWorld.TryGetValue(pd, out old);
                        rep.TilesPerWorld[pd] = old + tiles;
                    }
                    else rep.CaveAreas++;
                }
                }
            }

            // As with the dimension configs, the first piece in newest-first order that has a
            // server_config.txt supplies it.
            foreach (MapEntry p in order)
            {
                string c = p.WorldMapPath == null ? null : Path.Combine(p.WorldMapPath, "server_config.txt");
                if (c != null && File.Exists(c)) { File.Copy(c, Path.Combine(wmOut, "server_config.txt")); break; }
            }

            // --- waypoints: merge per dimension --------------------------
            CombineWaypoints(order, mmOut, rep);

            // --- record what built this --------------------------------
            File.WriteAllLines(Path.Combine(outFolder, "pieces.txt"),
                pieces.Where(p => p.WorldMapPath != null).Select(p => Util.Full(p.WorldMapPath)));
            // pieces.txt lists the full world-map paths of the pieces that have one; combine.json
            // keeps a short summary of the report.
            File.WriteAllText(Path.Combine(outFolder, "combine.json"), Util.Json().Serialize(new Dictionary<string, object>
            {
                { "areas", rep.Areas },
                { "combined", rep.AreasCombined },
                { "tiles", rep.TilesAfter },
                { "format", rep.Format },
                { "proofOk", rep.ProofOk }
            }));
            if (!rep.ProofOk)
                rep.Notes.Add("Some map areas could not be proven after combining; for those the newest piece was kept whole and the older pieces stay untouched in their own folders.");
            return rep;
        }

        // The files under a dimension folder that belong to one canvas - "" is the surface.
        static IEnumerable<string> AreaFilesIn(MwEntry mw, string layer)
        {
            // Surface entries are used as they are. Cave entries are relative, kept only when
            // their directory equals the layer, and then joined to mw.Path; for example, an entry
            // "L\a.zip" belongs to layer "L".
            if (layer == "") return mw.AreaFiles;
            return mw.CaveFiles.Where(c => string.Equals(Path.GetDirectoryName(c), layer, StringComparison.OrdinalIgnoreCase))
                               .Select(c => Path.Combine(mw.Path, c));
        }

        // ---- one area ----------------------------------------------------

        static long CombineArea(List<string> have, string outFile, string targetFormat, CombineReport rep)
        {
            // have is newest first, so the output carries the newest source file's write time
            // whether it is copied or merged.
            DateTime stamp = File.GetLastWriteTime(have[0]);

            // single source: copy it unchanged, but still verify the copy
            if (have.Count == 1)
            {
                // The source is loaded only to count its tiles; the copy is then reloaded and must
                // hold the same count.
                Region only = Region.Load(have[0]);
                long n1 = only.ChunkCount;
                rep.TilesBefore += n1; rep.TilesUnion += n1;
                Safety.CheckWritable(outFile);
                File.Copy(have[0], outFile);
                File.SetLastWriteTime(outFile, stamp);
                Region chk = Region.Load(outFile);
                if (chk.ChunkCount != n1) { rep.ProofOk = false; rep.Problems.Add("copy check failed: " + Path.GetFileName(outFile)); }
                rep.AreasCopied++;
                return n1;
            }

            // Regions are loaded in have's newest-first order, which the union below depends on;
            // TilesBefore counts overlapping tiles once per piece.
            List<Region> regions = have.Select(Region.Load).ToList();
            foreach (Region r in regions) rep.TilesBefore += r.ChunkCount;

            // A combined area is written in ONE format; when any piece or the
            // target is 8.8, every piece is converted to 8.8.
            string fmt = regions.Any(r => r.Version == "8.8") || targetFormat == "8.8" ? "8.8" : "7.8";
            // For example, two 7.8 pieces with a 7.8 target stay 7.8, while the same pieces with
            // an 8.8 target are both converted; the proof later compares against these same region
            // objects.
            if (fmt == "8.8") foreach (Region r in regions) r.ConvertTo88();
            Region merged = new Region { Major = fmt == "8.8" ? 8 : 7, Minor = 8 };
            Dictionary<int, Region[]> source = new Dictionary<int, Region[]>();   // which piece each chunk came from

            // union of the tiles, precedence = newest first
            foreach (Region r in regions)
                foreach (var kv in r.StateNbt)
                    if (!merged.StateNbt.ContainsKey(kv.Key)) merged.StateNbt[kv.Key] = kv.Value;

            // For StateNbt and for tiles alike, the first region to supply a key or slot wins, and
            // because regions run newest first, that is the newest piece.
            foreach (Region r in regions)
            {
                foreach (var rec in r.Tiles)
                {
                    Chunk[] row;
                    // Each key maps to a row of 16 chunk slots, and source gets a matching row so
                    // every filled slot remembers its region. For example, if the newest piece
                    // leaves slot 3 empty and an older one fills it, slot 3 comes from the older
                    // piece and source records that piece.
                    if (!merged.Tiles.TryGetValue(rec.Key, out row)) { row = new Chunk[16]; merged.Tiles[rec.Key] = row; source[rec.Key] = new Region[16]; }
                    for (int z = 0; z < 16; z++)
                        if (row[z] == null && rec.Value[z] != null)
                        {
                            row[z] = rec.Value[z];
                            source[rec.Key][z] = r;
                        }
                }
            }

            // union is the number of filled slots across all keys, the count the reloaded file
            // must match.
            long union = merged.ChunkCount;
            rep.TilesUnion += union;
            // The union is written before it is proven, because the proof reads it back from disk.
            merged.Save(outFile, stamp);

            // ---- proof -------------------------------------------------
            bool ok = true;
            try
            {
                // Reading the file back, rather than checking merged in memory, makes the proof
                // cover what Save actually wrote.
                Region back = Region.Load(outFile);
                foreach (Region src in regions)
                    foreach (var rec in src.Tiles)
                    {
                        Chunk[] row;
                        if (!back.Tiles.TryGetValue(rec.Key, out row)) { ok = false; break; }
                        for (int z = 0; z < 16; z++)
                            if (rec.Value[z] != null)
                            {
                                if (row[z] == null) { ok = false; break; }
                                // only the piece that this tile was taken from has to survive unchanged
                                if (ReferenceEquals(source[rec.Key][z], src) && !SameChunk(rec.Value[z], row[z])) { ok = false; break; }
                            }
                    }
                // A matching count rules out extra tiles that no piece supplied.
                if (back.ChunkCount != union) ok = false;
            }
            catch (Exception ex) { ok = false; rep.Problems.Add(Path.GetFileName(outFile) + ": " + ex.Message); }

            // A load or read failure during the proof also counts as a failed proof, with its
            // message kept in Problems.
            if (!ok)
            {
                rep.ProofOk = false; rep.AreasKeptNewer++;
                rep.Problems.Add("proof failed, kept the newest piece whole: " + Path.GetFileName(outFile));
                // The written union is replaced by a plain copy of the newest file, stamped with
                // the same time, and that copy's own tile count is returned.
                File.Delete(outFile);
                File.Copy(have[0], outFile);
                File.SetLastWriteTime(outFile, stamp);
                return Region.Load(outFile).ChunkCount;
            }

            rep.AreasCombined++;
            return union;
        }

        // ---- waypoints ---------------------------------------------------

        static void CombineWaypoints(List<MapEntry> order, string mm, CombineReport rep)
        {
            // Keys join the dimension folder name and the file name, and each list holds waypoint
            // lines in first-seen order, newest piece first.
            Dictionary<string, List<string>> merged = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // The header is made of the comment lines of the first file read that has any, and
            // stays null until then.
            string header = null;
            foreach (MapEntry p in order)
            {
                if (p.MinimapPath == null) continue;
                foreach (string dim in Util.Dirs(p.MinimapPath))
                {
                    string name = Path.GetFileName(dim);
                    // Only folders whose name starts with dim% are read.
                    if (!name.StartsWith("dim%")) continue;
                    foreach (string f in Util.Files(dim, "*.txt"))
                    {
                        string rel = name + "\\" + Path.GetFileName(f);
                        List<string> list;
                        if (!merged.TryGetValue(rel, out list)) { list = new List<string>(); merged[rel] = list; }
                        string text = Util.ReadText(f) ?? "";
                        if (header == null)
                        {
                            string[] lines = text.Split('\n');
                            List<string> comments = lines.Select(x => x.TrimEnd('\r')).Where(x => x.StartsWith("#")).ToList();
                            if (comments.Count > 0) header = string.Join("\n", comments) + "\n";
                        }
                        foreach (string line in text.Split('\n'))
                        {
                            string l = line.TrimEnd('\r');
                            if (!l.StartsWith("waypoint:")) continue;
                            rep.WaypointsBefore++;
                            // Duplicates are exact line matches, after the trailing carriage
                            // return is stripped, within the same relative file; the same waypoint
                            // in two dimension files is kept in both.
                            if (list.Contains(l)) rep.WaypointDuplicates++;
                            else list.Add(l);
                        }
                    }
                }
            }
            // When no file has any comment lines, a built-in header is used.
            if (header == null) header = "#\n#waypoint:name:initials:x:y:z:color:disabled:type:set:rotate_on_tp:tp_yaw:visibility_type:destination\n#\n";
            foreach (var kv in merged)
            {
                string dest = Path.Combine(mm, kv.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Lines are joined with \n, and the file ends with a newline only when it has
                // waypoints; UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(dest, header.Replace("\r\n", "\n") + string.Join("\n", kv.Value) + (kv.Value.Count > 0 ? "\n" : ""), new UTF8Encoding(false));
                rep.WaypointsAfter += kv.Value.Count;
            }
            // config.txt comes from the newest piece that has one.
            foreach (MapEntry p in order)
            {
                string cfg = p.MinimapPath == null ? null : Path.Combine(p.MinimapPath, "config.txt");
                if (cfg != null && File.Exists(cfg)) { File.Copy(cfg, Path.Combine(mm, "config.txt")); break; }
            }
        }
    }
}
