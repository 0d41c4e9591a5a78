/*
 * Reads a binary NBT tree, gzipped or not, into nested values: compounds become Dictionary<string,
 * object>, lists become List<object>, and arrays become typed arrays. ReadFile strips the optional
 * gzip layer and the root's name, then hands the bytes to Payload, which walks them recursively
 * with one cursor passed by ref. Servers builds on ReadFile to pull address and name pairs out of
 * servers.dat, and XaeroFolder turns such an address into a folder name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ElteVel
{
    // ------------------------------------------------------------------
    //  A small reader for Minecraft's NBT format, used to read the
    //  server list kept in servers.dat.
    // ------------------------------------------------------------------
    public static class Nbt
    {
        /// <summary>Read a whole (possibly gzipped) NBT file into a table.</summary>
        public static Dictionary<string, object> ReadFile(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            // 0x1f 0x8b is the gzip signature; data without it is parsed as it stands.
            if (d.Length > 2 && d[0] == 0x1f && d[1] == 0x8b)
                using (GZipStream gz = new GZipStream(new MemoryStream(d), CompressionMode.Decompress))
                using (MemoryStream o = new MemoryStream()) { gz.CopyTo(o); d = o.ToArray(); }
            int i = 0;
            // The root must be a compound (tag 10), and an empty file is rejected here.
            if (d.Length == 0 || d[i++] != 10) throw new InvalidDataException("not an NBT compound");
            int nameLen = (d[i] << 8) | d[i + 1];
            i += 2 + nameLen;                       // named root, per the NBT spec
            return (Dictionary<string, object>)Payload(d, ref i, 10, 0);
        }

        /// <summary>
        /// Decodes one payload of type t at d[i] and leaves i just past it, so the caller's next
        /// read lines up; numbers are big-endian. Nesting beyond 64 levels throws instead of
        /// exhausting the stack.
        /// </summary>
        static object Payload(byte[] d, ref int i, int t, int depth)
        {
            if (depth > 64) throw new InvalidDataException("too deep");
            switch (t)
            {
                case 1: return (sbyte)d[i++];
                // The cast keeps the sign: bytes FF FF give -1, not 65535.
                case 2: { short v = (short)((d[i] << 8) | d[i + 1]); i += 2; return v; }
                case 3: { int v = I32(d, i); i += 4; return v; }
                // The low half is cast to uint so its sign does not spread upward: bytes 00 00 00
                // 00 FF FF FF FF give 4294967295, not -1.
                case 4: { long v = ((long)I32(d, i) << 32) | (uint)I32(d, i + 4); i += 8; return v; }
                case 5: { float v = BitConverter.ToSingle(new byte[] { d[i + 3], d[i + 2], d[i + 1], d[i] }, 0); i += 4; return v; }
                case 6: { byte[] b = new byte[8]; for (int k = 0; k < 8; k++) b[k] = d[i + 7 - k]; i += 8; return BitConverter.ToDouble(b, 0); }
                case 7: { int n = I32(d, i); i += 4; byte[] b = new byte[n]; Array.Copy(d, i, b, 0, n); i += n; return b; }
                case 8: { int n = (d[i] << 8) | d[i + 1]; i += 2; string s = Encoding.UTF8.GetString(d, i, n); i += n; return s; }
                case 9:
                {
                    // A list stores one element type and a count, and each element is a bare
                    // payload with no tag or name; a count of zero or less gives an empty list.
                    int et = d[i++]; int c = I32(d, i); i += 4;
                    var list = new List<object>();
                    for (int k = 0; k < c; k++) list.Add(Payload(d, ref i, et, depth + 1));
                    return list;
                }
                case 10:
                {
                    var map = new Dictionary<string, object>();
                    for (;;)
                    {
                        // Each entry is a tag byte, a name and a payload, and tag 0 ends the
                        // compound; a repeated name keeps the later value.
                        int kt = d[i++];
                        if (kt == 0) return map;
                        int n = (d[i] << 8) | d[i + 1]; i += 2;
                        string key = Encoding.UTF8.GetString(d, i, n); i += n;
                        map[key] = Payload(d, ref i, kt, depth + 1);
                    }
                }
                case 11:
                {
                    int c = I32(d, i); i += 4; int[] a = new int[c];
                    for (int k = 0; k < c; k++) { a[k] = I32(d, i); i += 4; }
                    return a;
                }
                case 12:
                {
                    int c = I32(d, i); i += 4; long[] a = new long[c];
                    for (int k = 0; k < c; k++) { a[k] = ((long)I32(d, i) << 32) | (uint)I32(d, i + 4); i += 8; }
                    return a;
                }
                default: throw new InvalidDataException("unknown tag " + t);
            }
        }
        static int I32(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }

        // ------------------------------------------------------------------
        //  The servers listed in servers.dat, in the order they are stored.
        // ------------------------------------------------------------------
        public class ServerEntry { public string Name; public string Address; }

        /// <summary>
        /// Returns an empty list when servers.dat is absent. Any failure while reading is
        /// swallowed, and the entries collected before it are returned. Entries that are not
        /// compounds or that lack "ip" are skipped, and a missing name becomes "".
        /// </summary>
        public static List<ServerEntry> Servers(string gameDir)
        {
            var outp = new List<ServerEntry>();
            string p = Path.Combine(gameDir, "servers.dat");
            if (!File.Exists(p)) return outp;
            try
            {
                var root = ReadFile(p);
                object list;
                if (root.TryGetValue("servers", out list) && list is List<object>)
                    foreach (object o in (List<object>)list)
                    {
                        var s = o as Dictionary<string, object>; if (s == null) continue;
                        object ip, nm; s.TryGetValue("ip", out ip); s.TryGetValue("name", out nm);
                        if (ip != null) outp.Add(new ServerEntry { Address = ip.ToString(), Name = nm == null ? "" : nm.ToString() });
                    }
            }
            catch { }
            return outp;
        }

        /// <summary>
        /// Xaero's folder name for a server: the address with its port dropped
        /// (brackets removed from an IPv6 address) and "_" written as "^us^".
        /// </summary>
        public static string XaeroFolder(string address)
        {
            string h = address.Trim();
            // A bracketed host keeps only what lies inside the brackets. Otherwise a single colon
            // marks a port, while two or more colons mean a bare IPv6 address, which is kept
            // whole. Example: "a_b:25565" gives "Multiplayer_a^us^b".
            if (h.StartsWith("[")) { int e = h.IndexOf(']'); h = e > 0 ? h.Substring(1, e - 1) : h; }
            else { int c = h.IndexOf(':'); if (c >= 0 && h.IndexOf(':', c + 1) < 0) h = h.Substring(0, c); }
            return "Multiplayer_" + h.Replace("_", "^us^");
        }
    }
}
