/*
 * Runs each job of the main window straight through the classes it calls, in the same order:
 * Finder finds copies, MapScan reads their maps, Grouper compares them, Combine writes a union
 * into a folder, and Restore installs it and undoes it. Each test builds its own game copies
 * inside a fresh Home, so the tests share no files. Pieces, Scan and Snapshot build and compare
 * those copies for more than one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ElteVel.Tests
{
    // One test a job, through the classes as the main window joins them.
    public class JobTests
    {
        /// <summary>
        /// Three launcher locations are set up: a profile file pointing at a copy, an instance
        /// folder with its config and component list, and a bare profile folder with nothing
        /// inside. The expected order puts the launchers first and your own folder last.
        /// </summary>
        [Fact]
        public void FindAllFindsEachLaunchersCopiesOnce()
        {
            using (Home h = new Home())
            {
                string survival = h.Copy("survival");
                Directory.CreateDirectory(Path.Combine(h.AppData, ".minecraft"));
                File.WriteAllText(Path.Combine(h.AppData, ".minecraft", "launcher_profiles.json"),
                    "{\"profiles\":{\"p1\":{\"name\":\"Survival\",\"type\":\"custom\",\"gameDir\":\"" + survival.Replace("\\", "\\\\")
                    + "\",\"lastVersionId\":\"1.21.4\",\"lastUsed\":\"2026-12-01T10:00:00.000Z\"}}}");
                string prism = Path.Combine(h.AppData, "PrismLauncher", "instances", "create");
                Directory.CreateDirectory(Path.Combine(prism, ".minecraft"));
                File.WriteAllText(Path.Combine(prism, "instance.cfg"), "InstanceType=OneSix\nname=Create Pack\nlastLaunchTime=1764583200000\n");
                File.WriteAllText(Path.Combine(prism, "mmc-pack.json"), "{\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"1.20.1\"},{\"uid\":\"net.minecraftforge\",\"version\":\"47.3.0\"}]}");
                Directory.CreateDirectory(Path.Combine(h.AppData, "ModrinthApp", "profiles", "Fabulous"));
                string mine = h.Copy("mine");

                // The launcher's copy is also passed as your folder: it is kept once, as the launcher's.
                List<GameCopy> found = Finder.FindAll(new[] { mine, survival });

                Assert.Equal(new[] { "Minecraft Launcher", "Prism", "Modrinth App", "Your folder" }, found.Select(g => g.Launcher));
                Assert.Equal(new[] { "Survival", "Create Pack", "Fabulous", "mine" }, found.Select(g => g.Name));
                // Versions come from the profile's last version and from the instance's game
                // component; the bare profile folder and your own folder give null.
                Assert.Equal(new[] { "1.21.4", "1.20.1", null, null }, found.Select(g => g.McVersion));
                // The loader line is built from the instance's loader component and that
                // component's version.
                Assert.Equal("Forge 47.3.0", found[1].Loader);
                // For an instance, the game folder is its .minecraft subfolder, not the instance
                // folder itself.
                Assert.Equal(Path.Combine(prism, ".minecraft"), found[1].GameDir);
                // LastPlayed is compared as a UTC date, so the local time zone cannot shift the
                // day.
                Assert.Equal(new DateTime(2026, 12, 1), found[0].LastPlayed.ToUniversalTime().Date);
            }
        }

        /// <summary>
        /// Builds one server map with areas 0_0 and 1_0 in the default Overworld world, one cave
        /// area, an area in a second world folder, and one Nether area in a newer format; the
        /// dimension config names only the default world.
        /// </summary>
        [Fact]
        public void ScanGameCopyListsAServerMap()
        {
            using (Home h = new Home())
            {
                string dir = h.Copy("survival");
                string wm = Home.ServerMap(dir, "play.example.net", "abc", 7, 0, 1);
                Home.Area(Path.Combine(wm, "null", "mw$default", "1_0.zip"), 7, 0);
                Home.Area(Path.Combine(wm, "null", "mw$default", "caves", "0", "0_0.zip"), 7, 0);
                Home.Area(Path.Combine(wm, "null", "mw$other", "0_0.zip"), 7, 0);
                File.WriteAllText(Path.Combine(wm, "null", "dimension_config.txt"), "MWName:mw$default:Default\ndimensionTypeId:minecraft:overworld\n");
                Home.Area(Path.Combine(wm, "DIM-1", "mw$default", "0_0.zip"), 8, 0);
                Home.Waypoints(dir, "play.example.net", "Home", "gui.xaero_deathpoint");
                GameCopy g = new GameCopy { Name = "Survival", Launcher = "Minecraft Launcher", GameDir = dir, McVersion = "1.21.4" };

                MapScan.ScanGameCopy(g, true);

                MapEntry m = Assert.Single(g.Maps);
                // Areas counts 0_0, 1_0 and the Nether area, which makes 3. The cave area is
                // counted separately, and the area under mw$other is listed as an orphan rather
                // than counted.
                Assert.Equal(3, m.Areas);
                Assert.Equal(1, m.CaveAreas);
                Assert.Equal("abc", m.WorldId);
                Assert.Equal("mw$other", Assert.Single(m.Orphans).Folder);
                // The deathpoint waypoint comes back under its readable name.
                Assert.Equal(new[] { "Home", "Death point" }, m.Waypoints.Select(w => w.Name));
                // The format counts cover every area file read: 0_0, 1_0, the cave area and the
                // orphan are 7.8, making 4, and the Nether area is the single 8.8.
                Assert.Equal("format 7.8: 4, format 8.8: 1", Words.Versions(m));
                Assert.Equal("Server play.example.net · Survival (Minecraft 1.21.4) · Overworld, Nether · 3 map areas explored (each 512 x 512 blocks), plus 1 cave map area"
                    + " · last explored today · 2 waypoints · folder \"mw$other\" is not used by Xaero, left alone", Words.Line(m));
            }
        }

        /// <summary>
        /// Copies a and b share a world id and tile 1; c also has tile 1 but another world id. Scan
        /// keeps argument order, so maps[0], maps[1] and maps[2] are a, b and c.
        /// </summary>
        [Fact]
        public void GrouperJoinsOneWorldAndKeepsAnotherOut()
        {
            using (Home h = new Home())
            {
                string a = h.Copy("a"), b = h.Copy("b"), c = h.Copy("c");
                Home.ServerMap(a, "play.example.net", "w1", 7, 0, 1);
                Home.ServerMap(b, "play.example.net", "w1", 7, 1, 2);
                Home.ServerMap(c, "play.example.net", "w2", 7, 1);
                List<MapEntry> maps = Scan(a, b, c);

                GroupResult r = Grouper.Run(maps);

                MapGroup same = r.Groups.Single(g => g.Maps.Count == 2);
                Assert.Equal("play.example.net", same.Title);
                Assert.Contains(maps[0], same.Maps);
                Assert.Contains(maps[1], same.Maps);
                Assert.DoesNotContain(maps[2], same.Maybe);
                Assert.Equal(Verdict.Different, r.Pair(maps[0], maps[2]).Verdict);
            }
        }

        [Fact]
        public void CombineWritesTheProvenUnion()
        {
            using (Home h = new Home())
            {
                List<MapEntry> pieces = Pieces(h);
                string outFolder = Path.Combine(h.Root, "out");

                // FormatFor("26.3") gives 8.8, so the 7.8 pieces come out converted.
                CombineReport rep = Combine.Run(pieces, outFolder, Combine.FormatFor("26.3"), null);

                Assert.True(rep.ProofOk);
                // One surface area file and one cave area file exist in both pieces, so
                // AreasCombined is 2. For the tiles, 2 + 2 surface and 1 + 1 cave tiles make 6,
                // times 4 chunks is 24. The union holds surface 0, 1, 2 and cave 0, 0x11, which is
                // 5 tiles or 20. The Overworld's 12 is the 3 surface tiles alone.
                Assert.Equal(new[] { 1, 2, 1 }, new[] { rep.Areas, rep.AreasCombined, rep.CaveAreas });
                // Three surface tiles and two cave tiles, four chunks each; the shared tile counts once.
                Assert.Equal(new long[] { 24, 20, 20, 12 }, new[] { rep.TilesBefore, rep.TilesUnion, rep.TilesAfter, rep.TilesPerWorld["Overworld"] });
                string area = Path.Combine(outFolder, "world-map", "null", "mw$default", "0_0.zip");
                string caves = Path.Combine(outFolder, "world-map", "null", "mw$default", "caves", "0", "0_0.zip");
                Assert.Equal(new[] { 0, 1, 2 }, Region.Load(area).Tiles.Keys);
                Assert.Equal(new[] { 0, 0x11 }, Region.Load(caves).Tiles.Keys);
                Assert.Equal("8.8", MapScan.RegionVersion(area));
                Assert.Equal("8.8", MapScan.RegionVersion(caves));
                Assert.Equal("8.8", Combine.FormatFor("27.0"));
                // Each piece has Home plus one other waypoint. Home's line is built only from the
                // name and its length, so both Home lines are identical and one is dropped: 4
                // before, 3 kept, 1 duplicate.
                Assert.Equal(new[] { 4, 3, 1 }, new[] { rep.WaypointsBefore, rep.WaypointsAfter, rep.WaypointDuplicates });
                string[] kept = File.ReadAllLines(Path.Combine(outFolder, "minimap", "dim%0", "mw$default_1.txt")).Where(l => l.StartsWith("waypoint:")).ToArray();
                Assert.Equal(new[] { "Farm", "Home", "Mine" }, kept.Select(l => l.Split(':')[1]).OrderBy(n => n));
            }
        }

        /// <summary>
        /// Stages a combine in the pieces' own 7.8 format, installs it into copy a, and checks that
        /// Undo restores the copy byte for byte and removes its backup entry. The second half
        /// repeats the install on copy b with a failing minimap step.
        /// </summary>
        [Fact]
        public void PutInBacksUpAndUndoGivesTheCopyBack()
        {
            using (Home h = new Home())
            {
                List<MapEntry> pieces = Pieces(h);
                string staging = Path.Combine(h.Root, "staging");
                Combine.Run(pieces, staging, "7.8", null);
                string target = pieces[0].Owner.GameDir;
                // The server list holds both pieces' addresses, the second piece's first. The
                // expected pick is the first piece's address, and list returns both entries.
                Servers(target, "127.0.0.1:25565", "play.example.net");
                List<Nbt.ServerEntry> list;

                string address = Restore.PickAddress(target, pieces.Select(m => m.Address), out list);

                Assert.Equal("play.example.net", address);
                Assert.Equal(2, list.Count);
                // The snapshot taken before the install is what Undo must restore exactly.
                string before = Snapshot(target);
                RestoreResult r = Restore.Run(staging, target, address, null);
                Assert.Equal(new[] { 0, 1, 2 }, Region.Load(Path.Combine(target, "xaero", "world-map", "Multiplayer_play.example.net", "null", "mw$default", "0_0.zip")).Tiles.Keys);
                Assert.Equal(1, r.Areas);
                Assert.NotEqual(before, Snapshot(target));
                Assert.Contains(Restore.UndoableGameDirs(), d => Util.SamePath(d, target));

                string said = Restore.Undo(target);

                Assert.StartsWith("Undone", said);
                Assert.Equal(before, Snapshot(target));
                Assert.DoesNotContain(Restore.UndoableGameDirs(), d => Util.SamePath(d, target));

                // A file where the minimap folder goes stops the install after the world map was
                // replaced; Undo still gives the copy back.
                target = pieces[1].Owner.GameDir;
                File.WriteAllText(Path.Combine(target, "xaero", "minimap", "Multiplayer_play.example.net"), "");
                before = Snapshot(target);
                Assert.ThrowsAny<IOException>(() => Restore.Run(staging, target, address, null));
                Restore.Undo(target);
                Assert.Equal(before, Snapshot(target));
            }
        }

        // Two pieces of one world: overlapping and distinct tiles on the surface and in the caves,
        // and waypoints with one line in both.
        internal static List<MapEntry> Pieces(Home h)
        {
            // Both copies hold the same world id under two different server addresses, so they are
            // pieces of one world stored under two names. Surface tile 1 is in both, while their
            // cave tiles differ.
            string a = h.Copy("a"), b = h.Copy("b");
            string wa = Home.ServerMap(a, "play.example.net", "w1", 7, 0, 1);
            string wb = Home.ServerMap(b, "127.0.0.1", "w1", 7, 1, 2);
            Home.Area(Path.Combine(wa, "null", "mw$default", "caves", "0", "0_0.zip"), 7, 0);
            Home.Area(Path.Combine(wb, "null", "mw$default", "caves", "0", "0_0.zip"), 7, 0x11);
            Home.Waypoints(a, "play.example.net", "Home", "Mine");
            Home.Waypoints(b, "127.0.0.1", "Home", "Farm");
            return Scan(a, b);
        }

        internal static List<MapEntry> Scan(params string[] dirs)
        {
            List<MapEntry> maps = new List<MapEntry>();
            foreach (string d in dirs)
            {
                // Each folder becomes a copy named after the folder and marked as your own. Its
                // maps are added in argument order, so callers can index them by the order they
                // passed.
                GameCopy g = new GameCopy { Name = Path.GetFileName(d), Launcher = "Your folder", GameDir = d };
                MapScan.ScanGameCopy(g, true);
                maps.AddRange(g.Maps);
            }
            return maps;
        }

        // Every folder and file of a game copy, with the files' bytes.
        internal static string Snapshot(string dir)
        {
            // Entries are sorted ordinally and made relative by cutting off dir, so two snapshots
            // match only when the same folders and files exist with the same bytes. Folders appear
            // without content, so an added empty folder also changes the snapshot.
            return string.Join("\n", Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => p.Substring(dir.Length) + (File.Exists(p) ? " " + Convert.ToBase64String(File.ReadAllBytes(p)) : "")));
        }

        // servers.dat as the game writes it: an NBT compound with a list of servers.
        static void Servers(string gameDir, params string[] addresses)
        {
            List<byte> d = new List<byte> { 10, 0, 0, 9 };
            Str(d, "servers");
            d.Add(10);
            // The list length is written as four bytes with only the last one set, so the helper
            // holds at most 255 addresses.
            d.AddRange(new byte[] { 0, 0, 0, (byte)addresses.Length });
            foreach (string a in addresses)
            {
                d.Add(8); Str(d, "ip"); Str(d, a);
                d.Add(8); Str(d, "name"); Str(d, "A server");
                d.Add(0);
            }
            d.Add(0);
            File.WriteAllBytes(Path.Combine(gameDir, "servers.dat"), d.ToArray());
        }

        /// <summary>
        /// Writes a string as a two-byte big-endian byte length followed by its UTF-8 bytes; for
        /// "ip" that is 0, 2 and then the two letters.
        /// </summary>
        static void Str(List<byte> d, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            d.Add((byte)(b.Length >> 8)); d.Add((byte)b.Length);
            d.AddRange(b);
        }
    }
}
