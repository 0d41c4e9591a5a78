/*
 * Loads, edits and writes back one map region stored as region.xaero inside a zip. Load unzips the
 * entry, and Parse decodes it into Tiles of Chunks of Pixels, replacing the file's back-references
 * with plain values: block descriptions become keys into StateNbt, and biomes become names.
 * ToBytes rebuilds the back-references, numbering each distinct description and biome in the order
 * it is first written, and Save wraps the result in a fresh zip. ConvertTo88 rewrites the
 * descriptions of a 7.8 region in place so that it is written as 8.8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ElteVel
{
    /// <summary>
    /// Thrown by the parsing and conversion code for layouts it does not accept, usually with the
    /// byte offset in the message.
    /// </summary>
    public class RegionFormatException : Exception
    {
        public RegionFormatException(string m) : base(m) { }
    }

    // ------------------------------------------------------------------
    //  A decoded map region: up to 8 * 8 tiles, each holding 16 chunks,
    //  each chunk 16 * 16 pixels. Formats 7.8 and 8.8 only.
    // ------------------------------------------------------------------
    public sealed class Overlay    { public uint Flags; public string State; }
    /// <summary>
    /// One map pixel. Flags are kept without the read-time bits 21 and 22, which ToBytes works out
    /// again. State is a StateNbt key, or null when flag bit 0 is clear, and Extra stays -1 unless
    /// flag bit 24 is set.
    /// </summary>
    public sealed class Pixel
    {
        /// <summary>
        /// Example: Flags = 0x00040000 gives Height 64.
        /// </summary>
        public uint Flags;               // height in bits 12-19
        public string State;
        public Overlay[] Overlays;
        public string Biome;
        public int Extra = -1;
        public int Height { get { return (int)((Flags >> 12) & 0xFF); } }
    }
    public sealed class Chunk
    {
        public Pixel[] Pixels = new Pixel[16 * 16];
        // Kept whole so a chunk written back is byte for byte what it was read as.
        public byte[] Trailer = new byte[6];
    }

    public sealed class Region
    {
        /// <summary>
        /// These defaults hold only for a Region that is built directly, because Parse overwrites
        /// both fields from the header.
        /// </summary>
        public int Major = 8, Minor = 8;
        /// <summary>key = tile position byte, each entry 16 chunks, null where unexplored.</summary>
        public SortedDictionary<int, Chunk[]> Tiles = new SortedDictionary<int, Chunk[]>();
        // Block descriptions are kept as the exact NBT bytes they were read as and
        // written back unaltered.
        public Dictionary<string, byte[]> StateNbt = new Dictionary<string, byte[]>();

        public string Version { get { return Major + "." + Minor; } }
        /// <summary>
        /// Counts explored chunks, skipping the null slots in each 16-slot tile.
        /// </summary>
        public int ChunkCount
        {
            get { int n = 0; foreach (var t in Tiles.Values) foreach (var c in t) if (c != null) n++; return n; }
        }

        // ------------------------------------------------------------------
        //  Loading
        // ------------------------------------------------------------------
        public static Region Load(string zipPath)
        {
            using (ZipArchive z = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry e = z.GetEntry("region.xaero");
                if (e == null) throw new RegionFormatException("no region.xaero inside");
                // The entry is copied into memory because Parse needs a byte array it can index.
                using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return Parse(m.ToArray()); }
            }
        }

        /// <summary>Which layout the file uses, without reading the rest.</summary>
        public static string PeekVersion(byte[] d)
        {
            // A header is 0xFF followed by two big-endian 16-bit numbers, and anything else counts
            // as "old". Example: FF 00 07 00 08 gives "7.8".
            if (d.Length < 5 || d[0] != 0xFF) return "old";
            return ((d[1] << 8) | d[2]) + "." + ((d[3] << 8) | d[4]);
        }

        /// <summary>The layouts this program has been proven against end to end.</summary>
        public static readonly string[] Proven = new string[] { "7.8", "8.8" };

        /// <summary>
        /// Reads the region in one pass with a single cursor. stateList and biomeList collect each
        /// inline description and biome in the order met, so a later index k means the k-th one,
        /// counted across the whole file and shared by pixels and overlays.
        /// </summary>
        public static Region Parse(byte[] d)
        {
            var r = new Region();
            string layout = PeekVersion(d);
            if (Array.IndexOf(Proven, layout) < 0)
                throw new RegionFormatException("map format " + layout + " is not one we have proven (7.8 and 8.8)");
            r.Major = (d[1] << 8) | d[2]; r.Minor = (d[3] << 8) | d[4];
            var stateList = new List<string>();
            var biomeList = new List<string>();
            int i = 5;
            while (i < d.Length)
            {
                int p = d[i++];
                // The two nibbles are coordinates from 0 to 7, forming the 8 * 8 grid: 0x75
                // passes, 0x80 fails.
                if ((p >> 4) > 7 || (p & 15) > 7) throw new RegionFormatException("bad tile position " + p + " at " + (i - 1));
                if (r.Tiles.ContainsKey(p)) throw new RegionFormatException("tile position twice: " + p);
                var tile = new Chunk[16];
                for (int c = 0; c < 16; c++)
                {
                    // Int only peeks here: for an explored chunk the same four bytes are the first
                    // pixel's flags, read again below. Valid flags can never equal -1, because
                    // bits 29-31 must be clear.
                    if (Int(d, i) == -1) { i += 4; continue; }       // never explored
                    var chunk = new Chunk();
                    for (int j = 0; j < 256; j++)
                    {
                        uint flags = (uint)Int(d, i); i += 4;
                        // Bit 20 must be set; bit 23 and bits 29-31 must be clear.
                        if (((flags >> 20) & 1) == 0 || (flags & 0x800000) != 0 || (flags >> 29) != 0)
                            throw new RegionFormatException(string.Format("unexpected pixel flags {0:x8} at {1}", flags, i - 4));
                        // Bits 21 and 22 only say whether the state and the biome follow inline.
                        // They are cleared so that ToBytes can set them again from its own
                        // first-seen tracking.
                        var px = new Pixel { Flags = flags & 0xFF9FFFFF };
                        if ((flags & 1) != 0)
                        {
                            // Bit 0 means the pixel has a state. With bit 21 set, its NBT follows
                            // inline and is added to stateList; otherwise a 4-byte index into
                            // stateList follows.
                            if ((flags & 0x200000) != 0) { px.State = r.ReadNbt(d, ref i); stateList.Add(px.State); }
                            else { int k = Int(d, i); i += 4; if (k < 0 || k >= stateList.Count) throw new RegionFormatException("state index out of range at " + i); px.State = stateList[k]; }
                        }
                        // Bit 24 adds one extra byte. Bit 1 adds a count byte followed by that
                        // many overlays.
                        if ((flags & 0x1000000) != 0) { px.Extra = d[i]; i++; }
                        if ((flags & 2) != 0)
                        {
                            int n = d[i++]; px.Overlays = new Overlay[n];
                            for (int k = 0; k < n; k++)
                            {
                                uint f2 = (uint)Int(d, i); i += 4;
                                // Bit 10 is the overlay's inline-state marker, cleared for the
                                // same reason as the pixel's bits 21 and 22.
                                var ov = new Overlay { Flags = f2 & 0xFFFFFBFF };
                                if ((f2 & 1) != 0)
                                {
                                    if ((f2 & 0x400) != 0) { ov.State = r.ReadNbt(d, ref i); stateList.Add(ov.State); }
                                    else { int x = Int(d, i); i += 4; if (x < 0 || x >= stateList.Count) throw new RegionFormatException("overlay state index out of range at " + i); ov.State = stateList[x]; }
                                }
                                else if ((f2 & 0x400) != 0) throw new RegionFormatException("overlay flags without a state at " + i);
                                px.Overlays[k] = ov;
                            }
                        }
                        // Every pixel has a biome: with bit 22 set, a length-prefixed UTF-8 name
                        // follows; otherwise a 4-byte index into biomeList follows.
                        if ((flags & 0x400000) != 0) { int n = (d[i] << 8) | d[i + 1]; i += 2; px.Biome = Encoding.UTF8.GetString(d, i, n); i += n; biomeList.Add(px.Biome); }
                        else { int k = Int(d, i); i += 4; if (k < 0 || k >= biomeList.Count) throw new RegionFormatException("biome index out of range at " + i); px.Biome = biomeList[k]; }
                        chunk.Pixels[j] = px;
                    }
                    Array.Copy(d, i, chunk.Trailer, 0, 6); i += 6;
                    tile[c] = chunk;
                }
                r.Tiles[p] = tile;
            }
            if (i != d.Length) throw new RegionFormatException("file does not end where expected");
            return r;
        }

        /// <summary>
        /// This bounds check turns a short file into a RegionFormatException.
        /// </summary>
        static int Int(byte[] d, int i)
        {
            if (i + 4 > d.Length) throw new RegionFormatException("file ends early at " + i);
            return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        }

        // A block description is an uncompressed NBT compound. It is read only far
        // enough to know where it ends and is kept as those bytes, because they are
        // what gets written back; its contents are never interpreted.
        string ReadNbt(byte[] d, ref int i)
        {
            int start = i;
            if (d[i] != 10) throw new RegionFormatException("expected a block description at " + i);
            i++;
            // The root's name length and name are skipped to reach the compound body.
            int n = (d[i] << 8) | d[i + 1]; i += 2 + n;            // root name
            SkipPayload(d, ref i, 10, 0);
            var raw = new byte[i - start];
            Array.Copy(d, start, raw, 0, raw.Length);
            // Identical bytes give the same key, so StateNbt holds each distinct description once
            // and states can be compared as strings.
            string key = Convert.ToBase64String(raw);
            if (!StateNbt.ContainsKey(key)) StateNbt[key] = raw;
            return key;
        }

        /// <summary>
        /// Advances i over one payload, using the same size rules as Nbt.Payload but building
        /// nothing. Counts that are negative or larger than the buffer are rejected before they
        /// move the cursor.
        /// </summary>
        static void SkipPayload(byte[] d, ref int i, int t, int depth)
        {
            if (depth > 64) throw new RegionFormatException("block description too deep");
            switch (t)
            {
                // Tag 0 has no payload; it can be the element type of an empty list.
                case 0: break;
                case 1: i += 1; break;
                case 2: i += 2; break;
                case 3: case 5: i += 4; break;
                case 4: case 6: i += 8; break;
                case 7: { int n = Int(d, i); if (n < 0 || n > d.Length) throw new RegionFormatException("bad length at " + i); i += 4 + n; break; }
                case 8: { int n = (d[i] << 8) | d[i + 1]; i += 2 + n; break; }
                case 9:
                {
                    int et = d[i]; int n = Int(d, i + 1); i += 5;
                    for (int k = 0; k < n; k++) SkipPayload(d, ref i, et, depth + 1);
                    break;
                }
                case 10:
                    for (;;)
                    {
                        int kt = d[i++]; if (kt == 0) break;
                        int n = (d[i] << 8) | d[i + 1]; i += 2 + n;
                        SkipPayload(d, ref i, kt, depth + 1);
                    }
                    break;
                case 11: { int n = Int(d, i); if (n < 0 || n > d.Length) throw new RegionFormatException("bad length at " + i); i += 4 + 4 * n; break; }
                case 12: { int n = Int(d, i); if (n < 0 || n > d.Length) throw new RegionFormatException("bad length at " + i); i += 4 + 8 * n; break; }
                default: throw new RegionFormatException("unknown block description tag " + t);
            }
        }

        // ------------------------------------------------------------------
        //  Writing the merged map back
        // ------------------------------------------------------------------
        public byte[] ToBytes()
        {
            // The header mirrors PeekVersion, so a version of 8.8 starts FF 00 08 00 08.
            MemoryStream m = new MemoryStream();
            m.WriteByte(0xFF); W16(m, Major); W16(m, Minor);
            // Numbering starts fresh on each call: a value is written inline the first time it is
            // met and as its 0-based index afterwards, which matches how Parse rebuilds its lists.
            // Tiles is sorted, so tiles go out in ascending position order.
            var states = new Dictionary<string, int>();
            var biomes = new Dictionary<string, int>();
            foreach (var kv in Tiles)
            {
                m.WriteByte((byte)kv.Key);
                foreach (Chunk c in kv.Value)
                {
                    if (c == null) { W32(m, -1); continue; }
                    foreach (Pixel px in c.Pixels)
                    {
                        uint flags = px.Flags;
                        bool newState = px.State != null && !states.ContainsKey(px.State);
                        // Every pixel needs a non-null Biome, because it is used as a dictionary
                        // key.
                        bool newBiome = !biomes.ContainsKey(px.Biome);
                        if (newState) flags |= 0x200000;
                        if (newBiome) flags |= 0x400000;
                        W32(m, (int)flags);
                        // Stored bit 0 decides whether a state is written; newState picks inline
                        // or index. Example: the first pixel with state A writes A's bytes and
                        // records index 0, and a later pixel with A writes 0.
                        if ((px.Flags & 1) != 0) { if (newState) { byte[] b = StateNbt[px.State]; m.Write(b, 0, b.Length); states[px.State] = states.Count; } else W32(m, states[px.State]); }
                        if ((px.Flags & 0x1000000) != 0) m.WriteByte((byte)px.Extra);
                        if ((px.Flags & 2) != 0)
                        {
                            m.WriteByte((byte)px.Overlays.Length);
                            foreach (Overlay ov in px.Overlays)
                            {
                                uint f = ov.Flags;
                                bool ns = ov.State != null && !states.ContainsKey(ov.State);
                                if (ns) f |= 0x400;
                                W32(m, (int)f);
                                if ((ov.Flags & 1) != 0) { if (ns) { byte[] b = StateNbt[ov.State]; m.Write(b, 0, b.Length); states[ov.State] = states.Count; } else W32(m, states[ov.State]); }
                            }
                        }
                        if (newBiome) { byte[] b = Encoding.UTF8.GetBytes(px.Biome); W16(m, b.Length); m.Write(b, 0, b.Length); biomes[px.Biome] = biomes.Count; }
                        else W32(m, biomes[px.Biome]);
                    }
                    m.Write(c.Trailer, 0, 6);
                }
            }
            return m.ToArray();
        }

        static void W16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void W32(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        /// <summary>
        /// The new zip is built beside the target, and the target is replaced only once that zip is
        /// closed. The stamp is set on the zip entry and on the file.
        /// </summary>
        public void Save(string zipPath, DateTime stamp)
        {
            Safety.CheckWritable(zipPath);
            byte[] data = ToBytes();
            string tmp = zipPath + ".mk-tmp";
            // FileMode.CreateNew fails when the file exists, so a leftover temp file is removed
            // first.
            if (File.Exists(tmp)) File.Delete(tmp);
            using (FileStream fs = new FileStream(tmp, FileMode.CreateNew))
            using (ZipArchive z = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                ZipArchiveEntry e = z.CreateEntry("region.xaero", CompressionLevel.Optimal);
                e.LastWriteTime = new DateTimeOffset(stamp);
                using (Stream s = e.Open()) s.Write(data, 0, data.Length);
            }
            File.SetLastWriteTime(tmp, stamp);
            // This File.Move overload does not overwrite an existing file, so the old zip is
            // deleted first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            File.Move(tmp, zipPath);
            File.SetLastWriteTime(zipPath, stamp);
        }

        // ------------------------------------------------------------------
        //  Format conversion (7.8 -> 8.8)
        //  Only the block descriptions are rewritten; pixel data is kept.
        // ------------------------------------------------------------------
        public void ConvertTo88()
        {
            if (Version == "8.8") return;
            if (Version != "7.8") throw new RegionFormatException("cannot convert format " + Version);
            // Two old descriptions that convert to the same bytes end up under one new key.
            var map = new Dictionary<string, string>();            // old base64 -> new
            var newNbt = new Dictionary<string, byte[]>();
            foreach (var kv in StateNbt)
            {
                byte[] nb = StateTo88(kv.Value);
                string key = Convert.ToBase64String(nb);
                map[kv.Key] = key; newNbt[key] = nb;
            }
            foreach (var tile in Tiles.Values)
                foreach (var c in tile)
                    if (c != null) foreach (var px in c.Pixels)
                    {
                        if (px.State != null) px.State = map[px.State];
                        if (px.Overlays != null) foreach (var ov in px.Overlays) if (ov.State != null) ov.State = map[ov.State];
                    }
            // StateNbt is replaced whole, and the version changes only after every pixel has been
            // remapped.
            StateNbt = newNbt;
            Major = 8; Minor = 8;
        }

        /// <summary>A block description with "Name" and "Properties" -> the same with "id" and "properties".</summary>
        public static byte[] StateTo88(byte[] b)
        {
            // Accepts only a compound with an empty root name that holds a string Name and,
            // optionally, a compound Properties of strings. Any other field or type throws.
            if (b.Length < 4 || b[0] != 0x0A || b[1] != 0 || b[2] != 0) throw new RegionFormatException("unexpected block description");
            int i = 3;
            string id = null;
            List<KeyValuePair<string, string>> props = null;
            for (;;)
            {
                int t = b[i++];
                if (t == 0) break;
                string name = Str(b, ref i);
                if (t == 8 && name == "Name") id = Str(b, ref i);
                else if (t == 10 && name == "Properties")
                {
                    props = new List<KeyValuePair<string, string>>();
                    for (;;)
                    {
                        int pt = b[i++]; if (pt == 0) break;
                        if (pt != 8) throw new RegionFormatException("unexpected block property type " + pt);
                        string k = Str(b, ref i), v = Str(b, ref i);
                        props.Add(new KeyValuePair<string, string>(k, v));
                    }
                }
                else throw new RegionFormatException("unexpected block description field " + name);
            }
            if (i != b.Length || id == null) throw new RegionFormatException("unexpected block description end");
            MemoryStream s = new MemoryStream();
            // Properties keep their original order. Example: Name "a" becomes 0A 00 00 08 00 02
            // 'i' 'd' 00 01 'a' 00.
            s.WriteByte(0x0A); W16(s, 0);
            s.WriteByte(0x08); WStr(s, "id"); WStr(s, id);
            if (props != null)
            {
                s.WriteByte(0x0A); WStr(s, "properties");
                foreach (var p in props) { s.WriteByte(0x08); WStr(s, p.Key); WStr(s, p.Value); }
                s.WriteByte(0x00);
            }
            s.WriteByte(0x00);
            return s.ToArray();
        }
        static string Str(byte[] b, ref int i)
        {
            // A two-byte big-endian length is followed by that many UTF-8 bytes, and the cursor
            // ends just past them.
            int n = (b[i] << 8) | b[i + 1]; i += 2;
            string s = Encoding.UTF8.GetString(b, i, n); i += n;
            return s;
        }
        static void WStr(Stream s, string v) { byte[] b = Encoding.UTF8.GetBytes(v); W16(s, b.Length); s.Write(b, 0, b.Length); }
    }
}
