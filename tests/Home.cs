using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// Every test points the process's folders at its own made-up home, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteVel.Tests
{
    /// <summary>
    /// A made-up home in a fresh temporary folder: APPDATA (XDG_CONFIG_HOME) and LOCALAPPDATA
    /// (XDG_DATA_HOME) point into it, and each test builds its game copies there, with area files
    /// made by the project's own Region.
    /// </summary>
    public sealed class Home : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "eltevel-" + Guid.NewGuid().ToString("N"));
        public string AppData { get { return Path.Combine(Root, "config"); } }

        public Home()
        {
            Directory.CreateDirectory(AppData);
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        public void Dispose() { Directory.Delete(Root, true); }

        // A game folder; options.txt marks it as one.
        public string Copy(string name)
        {
            string dir = Path.Combine(Root, "games", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "options.txt"), "lang:en_us\n");
            return dir;
        }

        // A server map as Xaero keeps it: the Overworld's area file 0_0 and the minimap's
        // config.txt with the world id. Gives the world map folder.
        public static string ServerMap(string gameDir, string address, string worldId, int major, params int[] tiles)
        {
            string wm = Path.Combine(gameDir, "xaero", "world-map", "Multiplayer_" + address);
            Area(Path.Combine(wm, "null", "mw$default", "0_0.zip"), major, tiles);
            string mm = Path.Combine(gameDir, "xaero", "minimap", "Multiplayer_" + address);
            Directory.CreateDirectory(mm);
            File.WriteAllText(Path.Combine(mm, "config.txt"), "defaultMultiworldId:" + worldId + "\n");
            return wm;
        }

        // The Overworld's waypoints file of a server map, one line a name.
        public static void Waypoints(string gameDir, string address, params string[] names)
        {
            string dir = Path.Combine(gameDir, "xaero", "minimap", "Multiplayer_" + address, "dim%0");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "mw$default_1.txt"), new[] { "#", "#waypoint:name:initials:x:y:z:color:disabled:type:set:rotate_on_tp:tp_yaw:visibility_type:destination", "#" }
                .Concat(names.Select(n => "waypoint:" + n + ":X:" + n.Length + ":64:0:0:false:0:gui.xaero_default:false:0:0:false")));
        }

        // One area file holding the given tile positions, each with four explored chunks of
        // varied land, in format major.8.
        public static void Area(string file, int major, params int[] tiles)
        {
            Region r = new Region { Major = major, Minor = 8 };
            foreach (int t in tiles)
            {
                Chunk[] row = new Chunk[16];
                for (int c = 0; c < 4; c++)
                {
                    row[c] = new Chunk();
                    for (int i = 0; i < 256; i++)
                        row[c].Pixels[i] = new Pixel { Flags = 0x100000u | (uint)(60 + (i + t) % 8) << 12, Biome = i % 3 == 0 ? "minecraft:forest" : "minecraft:plains" };
                }
                r.Tiles[t] = row;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            byte[] data = r.ToBytes();
            using (ZipArchive z = ZipFile.Open(file, ZipArchiveMode.Create))
            using (Stream s = z.CreateEntry("region.xaero").Open())
                s.Write(data, 0, data.Length);
        }
    }
}
