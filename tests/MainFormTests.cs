/*
 * Opens the real main window over a fresh Home with one launcher profile and one server map. It
 * checks that the load-time scan puts that map in the list and that copy in the drop-down, using
 * expected strings from scanning the same copy in the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElteVel.Tests
{
    public class MainFormTests
    {
        // Needs a display: the README's test command runs under xvfb-run.
        [Fact]
        public void StartListsTheMapsOfTheLaunchersCopies()
        {
            using (Home h = new Home())
            {
                string dir = h.Copy("survival");
                Home.ServerMap(dir, "play.example.net", "abc", 7, 0);
                Directory.CreateDirectory(Path.Combine(h.AppData, ".minecraft"));
                File.WriteAllText(Path.Combine(h.AppData, ".minecraft", "launcher_profiles.json"),
                    "{\"profiles\":{\"p1\":{\"name\":\"Survival\",\"gameDir\":\"" + dir.Replace("\\", "\\\\") + "\",\"lastVersionId\":\"1.21.4\"}}}");
                GameCopy g = Finder.FindAll(null).Single();
                MapScan.ScanGameCopy(g, true);

                using (MainForm f = new MainForm())
                {
                    f.Show();
                    Application.DoEvents();

                    Assert.Contains(Words.Line(g.Maps.Single()), All(f).OfType<CheckedListBox>().Single().Items.Cast<string>());
                    Assert.Equal(Words.GameCopyLine(g), All(f).OfType<ComboBox>().Single().Text);
                    f.Close();
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first, each control before its children, so the list and
        /// drop-down are found however deeply they are nested.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
