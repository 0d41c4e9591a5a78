/*
 * Saves a copy's maps into a pack, then peeks at it and opens it. It also checks that a hand-made
 * pack whose entry path leads out of its folder is refused without leaving an unpack folder
 * behind, and that the folder listing shows both packs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ElteVel.Tests
{
    public class MapPackTests
    {
        [Fact]
        public void SavedPackOpensAsReadOnlyCopiesAndABadPackIsRefused()
        {
            using (Home h = new Home())
            {
                string dir = h.Copy("survival");
                string wm = Home.ServerMap(dir, "play.example.net", "abc", 7, 0, 1);
                Home.Area(Path.Combine(wm, "DIM-1", "mw$default", "caves", "0", "0_0.zip"), 7, 0);
                Home.Waypoints(dir, "play.example.net", "Home", "Mine");
                // This world-map folder has no server prefix, so it is read as a single-player
                // map.
                Home.Area(Path.Combine(dir, "xaero", "world-map", "My World", "null", "0_0.zip"), 7, 0);
                GameCopy g = new GameCopy { Name = "Survival", Launcher = "Your folder", GameDir = dir, McVersion = "1.21.4" };
                MapScan.ScanGameCopy(g, true);
                MapEntry server = g.Maps.Single(m => !m.Singleplayer);
                string packs = Path.Combine(h.Root, "packs");
                Directory.CreateDirectory(packs);
                string bad = Path.Combine(packs, "bad" + MapPack.Ext);
                using (ZipArchive z = ZipFile.Open(bad, ZipArchiveMode.Create))
                {
                    using (StreamWriter w = new StreamWriter(z.CreateEntry("manifest.json").Open())) w.Write("{\"format\":\"jrhmaps\",\"version\":1,\"maps\":[]}");
                    // This entry's name climbs out of the unpack folder; Open must refuse the pack
                    // and name the entry in its message.
                    using (StreamWriter w = new StreamWriter(z.CreateEntry("../x.txt").Open())) w.Write("x");
                }
                // Dating the bad pack an hour back makes the good one newer, and the listing below
                // expects the good pack first.
                File.SetLastWriteTime(bad, DateTime.Now.AddHours(-1));
                string good = Path.Combine(packs, "good" + MapPack.Ext);

                PackInfo saved = MapPack.Save(g.Maps, good, null);

                // Single-player maps are redrawn from the world, so only the server map is saved.
                Assert.Single(saved.Maps);
                PackInfo peek = MapPack.Peek(good);
                Assert.Equal(new[] { saved.Saved, "ElteVel 1.0.0" }, new[] { peek.Saved, peek.Tool });
                Assert.Equal("play.example.net", Util.Str(Assert.Single(peek.Maps), "display"));
                GameCopy opened = Assert.Single(MapPack.Open(good));
                Assert.True(opened.ReadOnly);
                MapEntry back = Assert.Single(opened.Maps);
                // Areas is the single Overworld area and CaveAreas the single Nether cave area;
                // both waypoints come back with unchanged lines.
                Assert.Equal(new object[] { "play.example.net", "abc", 1, 1, 2 }, new object[] { back.Address, back.WorldId, back.Areas, back.CaveAreas, back.Waypoints.Count });
                Assert.Equal(server.Waypoints.Select(w => w.Line), back.Waypoints.Select(w => w.Line));

                // Counting the folders under PacksRoot before and after shows that a refused pack
                // leaves no unpack folder.
                int unpacked = Directory.GetDirectories(MapPack.PacksRoot).Length;
                InvalidDataException e = Assert.Throws<InvalidDataException>(() => MapPack.Open(bad));
                Assert.Contains("../x.txt", e.Message);
                Assert.Equal(unpacked, Directory.GetDirectories(MapPack.PacksRoot).Length);
                List<PackInfo> listed = MapPack.InFolder(packs);
                Assert.Equal(new[] { good, bad }, listed.Select(p => p.File));
                // An unreadable pack is still listed, with the reason carried in Tool.
                Assert.StartsWith("not a usable Map Pack: ", listed[1].Tool);
            }
        }
    }
}
