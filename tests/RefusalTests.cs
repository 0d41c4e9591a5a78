/*
 * These tests check that Combine, Region.Parse and Restore refuse inputs they cannot handle by
 * throwing, and that the refusal comes before any output or backup folder is created. Each test
 * builds its copies inside a Home, which the using block disposes at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ElteVel.Tests
{
    // The refusals the jobs rest on: each stops before anything is written.
    public class RefusalTests
    {
        [Fact]
        public void CombineAndRegionRefuseWhatTheyCannotProve()
        {
            using (Home h = new Home())
            {
                string a = h.Copy("a"), b = h.Copy("b");
                // Both copies use the same server, and only the world name differs, so Combine
                // must treat them as different worlds.
                Home.ServerMap(a, "play.example.net", "w1", 7, 0);
                Home.ServerMap(b, "play.example.net", "w2", 7, 0);
                string outFolder = Path.Combine(h.Root, "out");

                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Combine.Run(JobTests.Scan(a, b), outFolder, "7.8", null));

                Assert.Contains("different worlds", e.Message);
                // The output folder must not exist afterwards, which shows the refusal came before
                // anything was created.
                Assert.False(Directory.Exists(outFolder));
                // A malformed byte array has to fail with the format-specific exception.
                Assert.Throws<RegionFormatException>(() => Region.Parse(new byte[] { 0xFF, 0, 6, 0, 8 }));
            }
        }

        [Fact]
        public void PutInRefusesACopyWithAMapThatWasNotAPiece()
        {
            using (Home h = new Home())
            {
                string staging = Path.Combine(h.Root, "staging");
                Combine.Run(JobTests.Pieces(h), staging, "7.8", null);
                string c = h.Copy("c");
                Home.ServerMap(c, "play.example.net", "w1", 7, 5);
                // Taking the snapshot before the call lets the test prove below that the target
                // copy's contents are unchanged.
                string before = JobTests.Snapshot(c);

                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Restore.Run(staging, c, "play.example.net", null));

                Assert.Contains("already has a map", e.Message);
                Assert.Equal(before, JobTests.Snapshot(c));
                // Restore must also refuse before creating its backups folder.
                Assert.False(Directory.Exists(Restore.BackupsRoot));
            }
        }

        [Fact]
        public void ProtectedFoldersAndPiecesAreNotWrittenInto()
        {
            using (Home h = new Home())
            {
                List<MapEntry> pieces = JobTests.Pieces(h);
                string pack = Path.Combine(h.Root, "maps" + MapPack.Ext);
                MapPack.Save(pieces, pack, null);
                // This copy comes from an opened pack, and Restore is expected to refuse to write
                // into its game folder.
                GameCopy opened = MapPack.Open(pack)[0];

                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => Restore.Run(Path.Combine(h.Root, "staging"), opened.GameDir, "play.example.net", null));
                Assert.StartsWith("This folder is protected", e.Message);
                // The output path is placed inside the first piece's world map folder, which
                // Combine must reject.
                e = Assert.Throws<InvalidOperationException>(() => Combine.Run(pieces, Path.Combine(pieces[0].WorldMapPath, "out"), "7.8", null));
                Assert.Equal("Output can't be inside a piece.", e.Message);
            }
        }
    }
}
