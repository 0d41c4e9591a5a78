/*
 * Shared helpers for reading and writing JSON manifests, normalizing and comparing paths, finding
 * per-user folders and formatting text for display. The listing and reading helpers return empty
 * or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ElteVel
{
    public static class Util
    {
        /// <summary>
        /// Builds a new serializer on each call, with the length limit at its maximum so manifests
        /// holding a hash for every map file are not rejected for size.
        /// </summary>
        public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }; }

        public static Dictionary<string, object> ReadJson(string path)
        {
            // Any failure, from a missing file to JSON that is not an object, returns null, so
            // callers test for null instead of catching.
            try { return Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)); }
            catch { return null; }
        }

        /// <summary>
        /// Values come back through ToString, so a stored number 12 reads as "12". A null
        /// dictionary, a missing key or a null value all give null.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : null; }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null; }

        public static string Env(string name)
        {
            // The three profile names use the system folder lookup. Any other name is read as an
            // environment variable and may come back null.
            if (name == "USERPROFILE") return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (name == "APPDATA") return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (name == "LOCALAPPDATA") return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Environment.GetEnvironmentVariable(name);
        }

        // A path with the Windows user name masked out, for what is shown (never for what is used).
        public static string Mask(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The prefix match ignores case, so C:\Users\name\AppData becomes
            // C:\Users\<you>\AppData.
            if (!string.IsNullOrEmpty(home) && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)) return @"C:\Users\<you>" + path.Substring(home.Length);
            return path;
        }

        /// <summary>
        /// Full path without a trailing separator, so "C:\" becomes "C:". A path that cannot be
        /// resolved comes back unchanged instead of throwing.
        /// </summary>
        public static string Full(string p) { try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); } catch { return p; } }

        /// <summary>
        /// Both sides go through Full first, so "C:\Game\" and "c:\game" count as the same path.
        /// </summary>
        public static bool SamePath(string a, string b) { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }

        public static bool IsInside(string path, string folder)
        {
            // A trailing separator goes on both sides so a sibling sharing a prefix, such as
            // C:\Game2 against C:\Game, is not counted as inside.
            string a = Full(path) + Path.DirectorySeparatorChar, f = Full(folder) + Path.DirectorySeparatorChar;
            return a.StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// N0 adds group separators for the current culture: 1 gives "1 map area" and 1234 gives
        /// "1,234 map areas" in English formats.
        /// </summary>
        public static string Plural(long n, string one, string many) { return n.ToString("N0") + " " + (n == 1 ? one : many); }

        public static string When(DateTime t)
        {
            if (t == DateTime.MinValue) return "never";
            DateTime today = DateTime.Now.Date;
            // Same day gives "today" and the day before gives "yesterday". Other dates in the
            // current year show month and day, and older ones add the year.
            return t.Date == today ? "today" : t.Date == today.AddDays(-1) ? "yesterday" : t.Year == today.Year ? t.ToString("MMM d") : t.ToString("MMM d, yyyy");
        }

        /// <summary>
        /// Unreadable folders or files give an empty list or null instead of an exception. Files
        /// searches only the top level.
        /// </summary>
        public static IEnumerable<string> Dirs(string path) { try { return Directory.GetDirectories(path); } catch { return new string[0]; } }
        public static IEnumerable<string> Files(string path, string pattern) { try { return Directory.GetFiles(path, pattern); } catch { return new string[0]; } }
        public static string ReadText(string path) { try { return File.ReadAllText(path, Encoding.UTF8); } catch { return null; } }
    }
}
