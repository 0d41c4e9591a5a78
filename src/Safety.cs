/*
 * Decides whether a game folder may be changed. CheckWritable refuses paths inside the packs or
 * backups roots. InUse looks first for a Java process whose command line names the folder, then
 * for a held Xaero .lock file. Restore calls both before it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ElteVel
{
    public static class Safety
    {
        public static List<string> ProtectedFolders()
        {
            List<string> keep = new List<string>();
            keep.Add(MapPack.PacksRoot);
            keep.Add(Restore.BackupsRoot);
            return keep;
        }

        /// <summary>
        /// Util.IsInside compares whole path segments, so a protected root itself counts as well as
        /// everything below it.
        /// </summary>
        public static bool IsProtected(string path) { return ProtectedFolders().Any(f => Util.IsInside(path, f)); }

        public static void CheckWritable(string path)
        {
            if (IsProtected(path)) throw new InvalidOperationException("This folder is protected and will not be changed: " + Util.Mask(path));
        }

        public static string InUse(string gameDir)
        {
            string target = Util.Full(gameDir);
            try
            {
                // Any WMI failure is swallowed, and the lock-file check below still runs.
                using (var q = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='java.exe' OR Name='javaw.exe'"))
                    foreach (ManagementObject o in q.Get())
                    {
                        string cmd = o["CommandLine"] as string ?? "";
                        // The path must end at a quote, a space, a backslash or the end of the
                        // command line, so a sibling folder whose name starts the same is not taken.
                        if (cmd.IndexOf("--gameDir", StringComparison.OrdinalIgnoreCase) >= 0 && Regex.IsMatch(cmd, Regex.Escape(target) + @"(?=[""\s\\]|$)", RegexOptions.IgnoreCase))
                            return "Minecraft is running from this game copy. Close Minecraft first.";
                        // This second test catches a Java process that mentions the folder without
                        // --gameDir, either followed by a backslash or at the very end of the
                        // command line.
                        if (cmd.IndexOf(target + "\\", StringComparison.OrdinalIgnoreCase) >= 0 || cmd.EndsWith(target, StringComparison.OrdinalIgnoreCase))
                            return "A Java program is using this game copy (probably Minecraft). Close it first.";
                    }
            }
            catch { }
            // A held .lock file under the map folders means a running game has that map open.
            foreach (string wm in new[] { Path.Combine(gameDir, @"xaero\world-map"), Path.Combine(gameDir, "XaeroWorldMap") })
            {
                if (!Directory.Exists(wm)) continue;
                string[] locks;
                try { locks = Directory.GetFiles(wm, ".lock", SearchOption.AllDirectories); } catch { continue; }
                foreach (string lk in locks) if (IsLocked(lk)) return "Xaero's map is open in a running game (its lock file is held). Close Minecraft first.";
            }
            return null;
        }

        // How many .lock files here are held right now (each one is a world the game has open).
        public static int HeldLocks(string gameDir)
        {
            int held = 0;
            // Unlike InUse, errors while listing lock files are not caught here and reach the
            // caller.
            foreach (string wm in new[] { Path.Combine(gameDir, @"xaero\world-map"), Path.Combine(gameDir, "XaeroWorldMap") })
            {
                if (!Directory.Exists(wm)) continue;
                foreach (string lk in Directory.GetFiles(wm, ".lock", SearchOption.AllDirectories)) if (IsLocked(lk)) held++;
            }
            return held;
        }

        static bool IsLocked(string file)
        {
            // The open allows full sharing, so it succeeds even while the game has the file open.
            // Locking the first byte then fails only if another process holds that range. An
            // IOException on open also counts as held, while any other failure, such as denied
            // access, counts as free.
            try { using (FileStream f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { try { f.Lock(0, 1); f.Unlock(0, 1); return false; } catch (IOException) { return true; } } }
            catch (IOException) { return true; }
            catch { return false; }
        }

    }
}
