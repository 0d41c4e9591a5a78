/*
 * Installs a staged combined map into a game folder and can reverse it. Run refuses while the game
 * is running or the folder is protected. It copies the two Xaero map folders into a timestamped
 * backup, checks that copy by SHA-1 and writes a manifest before deleting anything, then swaps in
 * the staged files and checks them. LastBackup and Undo find manifests newest first by folder
 * name, and the manifest's "state" field is what ties an install to its undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ElteVel
{
    // Puts the combined map into the game copy safely: only the Xaero folders, only after a
    // dated backup, and the Undo that can put everything back byte-for-byte.
    public static class Restore
    {
        public static string BackupsRoot { get { return Path.Combine(Util.Env("LOCALAPPDATA"), @"ElteVel\Backups"); } }
        public static string StagingRoot { get { return Path.Combine(Util.Env("LOCALAPPDATA"), @"ElteVel\Staging"); } }

        /// <summary>
        /// Upper-case SHA-1 hex with no dashes. HashTree, SameTree and the manifest all compare
        /// these strings ordinally.
        /// </summary>
        static string Sha(string f) { using (FileStream s = File.OpenRead(f)) using (SHA1 h = SHA1.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", ""); }

        /// <summary>
        /// Maps each file's path relative to dir, with the leading backslash removed, to its hash,
        /// so dir\a\b.zip becomes key "a\b.zip". A missing folder gives an empty map. Values are
        /// typed object so the map serializes into the manifest and reads back in the same shape.
        /// </summary>
        static Dictionary<string, object> HashTree(string dir)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            if (!Directory.Exists(dir)) return m;
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                m[f.Substring(dir.Length).TrimStart('\\')] = Sha(f);
            return m;
        }

        /// <summary>
        /// Relative paths come from cutting from's length off each full path, so from must have no
        /// trailing separator. Subfolders are created first so empty ones are copied too, and
        /// copied files are overwritten and keep the source's write time.
        /// </summary>
        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(to + d.Substring(from.Length));
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) { string t = to + f.Substring(from.Length); File.Copy(f, t, true); File.SetLastWriteTimeUtc(t, File.GetLastWriteTimeUtc(f)); }
        }

        /// <summary>
        /// Equal counts plus every key of a found in b with the same hash means both trees hold
        /// exactly the same files.
        /// </summary>
        static bool SameTree(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            return a.Count == b.Count && a.All(kv => b.ContainsKey(kv.Key) && (string)b[kv.Key] == (string)kv.Value);
        }

        // The address whose map should be combined into: a server on this machine's list whose
        // map folder matches one of the known addresses, a hostname before a bare IP.
        public static string PickAddress(string gameDir, IEnumerable<string> knownAddresses, out List<Nbt.ServerEntry> serverList)
        {
            serverList = Nbt.Servers(gameDir);
            var known = knownAddresses.ToList();
            var onList = serverList.Where(s => known.Any(k => Nbt.XaeroFolder(k).Equals(Nbt.XaeroFolder(s.Address), StringComparison.OrdinalIgnoreCase))).ToList();
            // OrderBy is stable, so within hostnames and within IPs the server list's own order
            // decides. No match gives null.
            var pick = onList.OrderBy(s => Grouper.IsIp(s.Address) ? 1 : 0).FirstOrDefault();
            return pick == null ? null : pick.Address;
        }

        public static RestoreResult Run(string staging, string gameDir, string address, Action<string> progress)
        {
            // Every refusal comes before the first write, which is why these messages can say
            // nothing was changed.
            string busy = Safety.InUse(gameDir); if (busy != null) throw new InvalidOperationException(busy + " Nothing was changed.");
            Safety.CheckWritable(gameDir);
            if (!Directory.Exists(Path.Combine(staging, "world-map"))) throw new InvalidOperationException("There is no combined map to put in.");

            RestoreResult r = new RestoreResult { Address = address, FolderName = Nbt.XaeroFolder(address) };
            string wmR = @"xaero\world-map\" + r.FolderName, miR = @"xaero\minimap\" + r.FolderName;
            string wmT = Path.Combine(gameDir, wmR), miT = Path.Combine(gameDir, miR);
            // Pieces are normalized with Util.Full so the SamePath test below ignores case and
            // trailing separators. No pieces.txt means no pieces.
            List<string> pieces = File.Exists(Path.Combine(staging, "pieces.txt")) ? File.ReadAllLines(Path.Combine(staging, "pieces.txt")).Select(Util.Full).ToList() : new List<string>();
            // A target world-map folder holding any .zip is only replaced when that same folder
            // was one of the combined pieces.
            bool hasOwn = Directory.Exists(wmT) && Directory.EnumerateFiles(wmT, "*.zip", SearchOption.AllDirectories).Any() && !pieces.Any(p => Util.SamePath(p, wmT));
            if (hasOwn) throw new InvalidOperationException("This game copy already has a map for " + address + " that was not part of the combine. Combine it too (tick it), then try again. Nothing was changed.");

            // The stamp is 19 characters and leads the backup folder name. Descending name order
            // is therefore newest first, and Undo cuts these 19 characters back out for its
            // message.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string bak = Path.Combine(BackupsRoot, stamp + " " + Safe(Path.GetFileName(Util.Full(gameDir))) + " " + Safe(address));
            Directory.CreateDirectory(bak);
            var folderInfos = new List<object>();
            foreach (string rel in new[] { wmR, miR })
            {
                string src = Path.Combine(gameDir, rel);
                bool existed = Directory.Exists(src);
                var before = existed ? HashTree(src) : new Dictionary<string, object>();
                // The backup is re-hashed and must match the source file for file before anything
                // is deleted.
                if (existed) { if (progress != null) progress("Making a dated backup of " + rel + "..."); CopyTree(src, Path.Combine(Path.Combine(bak, "before"), rel)); if (!SameTree(before, HashTree(Path.Combine(Path.Combine(bak, "before"), rel)))) throw new InvalidOperationException("The backup could not be checked. Nothing was changed."); }
                folderInfos.Add(new Dictionary<string, object> { { "rel", rel }, { "existed", existed }, { "hashes", before } });
            }
            // Only folders missing now are recorded, so Undo removes just the folders this install
            // created.
            var newDirs = new[] { "xaero", @"xaero\world-map", @"xaero\minimap" }.Where(x => !Directory.Exists(Path.Combine(gameDir, x))).Cast<object>().ToList();
            var manifest = new Dictionary<string, object> { { "tool", "ElteVel " + Words.Version }, { "stamp", stamp }, { "gameDir", gameDir }, { "address", address }, { "folders", folderInfos }, { "newDirs", newDirs }, { "state", "installed" } };
            // The manifest is written as "installed" before any delete, so Undo can put the old
            // map back even when a later step fails. Only manifests marked "installed" are offered.
            File.WriteAllText(Path.Combine(bak, "manifest.json"), Util.Json().Serialize(manifest));

            if (progress != null) progress("Putting the combined map in...");
            // Settings files survive the swap: server_config.txt and dimension_config.txt from
            // both folders, config.txt only from the minimap. Keys are relative to gameDir, such
            // as xaero\minimap\<folder>\config.txt, and are written back after the staged copy,
            // replacing any staged file of the same name.
            var keep = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string rel in new[] { wmR, miR })
            {
                string dest = Path.Combine(gameDir, rel);
                if (!Directory.Exists(dest)) continue;
                foreach (string t in Directory.GetFiles(dest, "*.txt", SearchOption.AllDirectories))
                {
                    string nm = Path.GetFileName(t);
                    if (nm == "server_config.txt" || nm == "dimension_config.txt" || (nm == "config.txt" && rel == miR)) keep[rel + t.Substring(dest.Length)] = File.ReadAllBytes(t);
                }
                Directory.Delete(dest, true);
            }
            CopyTree(Path.Combine(staging, "world-map"), wmT);
            if (Directory.Exists(Path.Combine(staging, "minimap"))) CopyTree(Path.Combine(staging, "minimap"), miT);
            foreach (var kv in keep) { string p = Path.Combine(gameDir, kv.Key); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, kv.Value); }
            Dictionary<string, object> after = HashTree(wmT), want = HashTree(Path.Combine(staging, "world-map"));
            // Only .zip files are checked against staging, so extra files such as restored
            // settings are allowed. On a mismatch the manifest already says "installed", so Undo
            // can still restore the backup.
            foreach (var kv in want) if (kv.Key.EndsWith(".zip") && (!after.ContainsKey(kv.Key) || (string)after[kv.Key] != (string)kv.Value)) throw new InvalidOperationException("A map file did not copy correctly (" + kv.Key + "). Use Undo to put things back.");
            manifest["installed"] = new Dictionary<string, object> { { wmR, after }, { miR, HashTree(miT) } };
            File.WriteAllText(Path.Combine(bak, "manifest.json"), Util.Json().Serialize(manifest));

            // FilesInstalled counts every file now in world-map, kept settings files included.
            r.BackupFolder = bak; r.FilesInstalled = after.Count;
            var info = Util.ReadJson(Path.Combine(staging, "combine.json"));
            int ar; if (info != null && int.TryParse(Util.Str(info, "areas"), out ar)) r.Areas = ar;
            int co; if (info != null && int.TryParse(Util.Str(info, "combined"), out co)) r.Combined = co;
            long tl; if (info != null && long.TryParse(Util.Str(info, "tiles"), out tl)) r.Tiles = tl;
            // Fallback when combine.json gives no areas: count region .zip files outside any caves
            // folder. For example, 12 zips with 3 under \caves\ gives 9.
            if (r.Areas == 0) r.Areas = Directory.GetFiles(wmT, "*.zip", SearchOption.AllDirectories).Count(f => f.IndexOf("\\caves\\", StringComparison.OrdinalIgnoreCase) < 0);
            r.Summary = "Your " + address + " map is now one map: " + Util.Plural(r.Areas, "map area", "map areas") + (info == null ? "" : ", " + r.Combined + " of them combined from several pieces") + (r.Tiles > 0 ? ", " + r.Tiles.ToString("N0") + " tiles explored" : "") + ". A dated backup was made first; Undo puts it back.";
            return r;
        }

        public static void CleanStaging()
        {
            try
            {
                // Removes staging folders older than one day and packs older than seven, judged by
                // creation time. An error is swallowed and ends the pass there, leaving the rest
                // for a later call.
                if (Directory.Exists(StagingRoot)) foreach (string d in Directory.GetDirectories(StagingRoot)) { if (Directory.GetCreationTime(d) < DateTime.Now.AddDays(-1)) Directory.Delete(d, true); }
                if (Directory.Exists(MapPack.PacksRoot)) foreach (string d in Directory.GetDirectories(MapPack.PacksRoot)) { if (Directory.GetCreationTime(d) < DateTime.Now.AddDays(-7)) Directory.Delete(d, true); }
            }
            catch { }
        }

        /// <summary>
        /// Each invalid file-name character becomes '_' and the result is cut to 40 characters, so
        /// "a:b" becomes "a_b".
        /// </summary>
        static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s.Length > 40 ? s.Substring(0, 40) : s; }

        public static string LastBackup(string gameDir)
        {
            if (!Directory.Exists(BackupsRoot)) return null;
            // Newest first by folder name. Only an "installed" state counts, so undone backups
            // are skipped.
            foreach (string d in Directory.GetDirectories(BackupsRoot).OrderByDescending(x => x))
            {
                var m = Util.ReadJson(Path.Combine(d, "manifest.json"));
                if (m != null && Util.SamePath(Util.Str(m, "gameDir") ?? "", gameDir) && Util.Str(m, "state") == "installed") return d;
            }
            return null;
        }

        /// <summary>
        /// Yields the game folder of every backup still marked "installed", newest first. A copy
        /// installed several times appears once per install.
        /// </summary>
        public static IEnumerable<string> UndoableGameDirs()
        {
            if (!Directory.Exists(BackupsRoot)) yield break;
            foreach (string d in Directory.GetDirectories(BackupsRoot).OrderByDescending(x => x))
            {
                var m = Util.ReadJson(Path.Combine(d, "manifest.json"));
                if (m != null && Util.Str(m, "state") == "installed") yield return Util.Str(m, "gameDir");
            }
        }

        public static string Undo(string gameDir)
        {
            // The backup is looked up before the running-game check, so a copy with nothing to
            // undo gets that message even while the game is open.
            string bak = LastBackup(gameDir);
            if (bak == null) throw new InvalidOperationException("There is nothing to undo for this game copy.");
            string busy = Safety.InUse(gameDir); if (busy != null) throw new InvalidOperationException(busy + " Nothing was changed.");
            Safety.CheckWritable(gameDir);
            var m = Util.ReadJson(Path.Combine(bak, "manifest.json"));
            // JavaScriptSerializer reads JSON arrays as ArrayList and objects as
            // Dictionary<string, object>, hence these casts.
            var folders = ((System.Collections.ArrayList)m["folders"]).Cast<Dictionary<string, object>>().ToList();
            foreach (var fi in folders)
            {
                string rel = (string)fi["rel"], dest = Path.Combine(gameDir, rel);
                // The current contents are copied to "after" inside the backup before deletion, so
                // the state being undone is kept.
                if (Directory.Exists(dest)) { CopyTree(dest, Path.Combine(Path.Combine(bak, "after"), rel)); Directory.Delete(dest, true); }
                if ((bool)fi["existed"])
                {
                    // A folder that did not exist before stays deleted. One that did is copied
                    // back and must hash exactly as it did at backup time.
                    CopyTree(Path.Combine(Path.Combine(bak, "before"), rel), dest);
                    var want = (Dictionary<string, object>)fi["hashes"];
                    if (!SameTree(want, HashTree(dest))) throw new InvalidOperationException("Undo could not check " + rel + ". The backup is in " + Util.Mask(bak) + ".");
                }
            }
            object nd; if (m.TryGetValue("newDirs", out nd) && nd is System.Collections.ArrayList)
                foreach (string rel in ((System.Collections.ArrayList)nd).Cast<string>().OrderByDescending(s => s.Length))
                {
                    string p = Path.Combine(gameDir, rel);
                    if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p);
                }
            // Marking it "undone" hides this backup from LastBackup, so a later Undo picks the
            // next older installed backup for this copy, if any.
            m["state"] = "undone"; m["undone"] = DateTime.Now.ToString("s");
            File.WriteAllText(Path.Combine(bak, "manifest.json"), Util.Json().Serialize(m));
            return "Undone: the game copy has exactly the map it had before (" + Path.GetFileName(bak).Substring(0, 19) + ").";
        }
    }
}
