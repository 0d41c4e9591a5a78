/*
 * Builds the program's only window and runs each job behind its buttons: finding game copies and
 * scanning their maps, grouping maps of one world, combining ticked maps into a staging folder and
 * installing the result, undoing an install, and saving or opening Map Packs. Every button handler
 * goes through Try, which turns the expected file and data errors into a message box and then
 * clears the status line. FindMaps rebuilds the found copies and calls Fill, which rebuilds the
 * two index-matched lists behind the checked list and the drop-down. CombineTicked, Undo and the
 * drop-down read those lists by index, so the lists must be rebuilt together with the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ElteVel
{
    /// <summary>
    /// The main window: one button a job, the maps found as a ticked list (the ticked maps are the
    /// pieces to combine), and a drop-down of the game copies that can receive a map.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The save and open dialogs share this filter: the text before the bar is shown to the
        /// user, and the pattern after it lists only files with the Map Pack extension.
        /// </summary>
        static readonly string PackFilter = "Map Packs (*" + MapPack.Ext + ")|*" + MapPack.Ext;

        // Folders you added and the copies opened from Map Packs are kept for this run only.
        readonly List<string> folders = new List<string>();
        /// <summary>
        /// Opened packs are only ever appended here. FindMaps replaces copies but never touches
        /// this list, so opened packs survive "Find maps again" and are listed after the found
        /// copies.
        /// </summary>
        readonly List<GameCopy> packs = new List<GameCopy>();
        List<GameCopy> copies = new List<GameCopy>();
        // What the list and the drop-down show, in their order.
        List<MapEntry> shown = new List<MapEntry>();
        List<GameCopy> targets = new List<GameCopy>();

        readonly CheckedListBox list = new CheckedListBox();
        readonly ComboBox target = new ComboBox();
        readonly TextBox details = new TextBox();
        readonly Label status = Theme.Text("", Theme.Body(10f), Theme.Ash);
        readonly Button undo;

        /// <summary>
        /// Lays the window out as one table column whose rows, from top to bottom, are title,
        /// author, buttons, target row, map list, details and status; the order of the Add calls is
        /// the row order.
        /// </summary>
        public MainForm()
        {
            Text = "ElteVel " + Words.Version;
            BackColor = Theme.Void;
            ForeColor = Theme.Bone;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Size = new Size(Theme.Px(1120), Theme.Px(800));
            Icon ic = Brand.AppIcon();
            // The default form icon is kept when the icon resource is missing.
            if (ic != null) Icon = ic;

            TableLayoutPanel col = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.Void };
            col.Padding = new Padding(Theme.Px(18), Theme.Px(12), Theme.Px(18), Theme.Px(8));

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Void };
            // Each handler runs its job through Try, so an expected error becomes a message box
            // instead of ending the program. Passing null to FindMaps gives the report no heading.
            buttons.Controls.Add(Theme.BigButton("Find maps again", delegate { Try(delegate { FindMaps(null); }); }, true));
            buttons.Controls.Add(Theme.BigButton("Add your folder…", delegate { Try(AddFolder); }, false));
            buttons.Controls.Add(Theme.BigButton("Same worlds?", delegate { Try(SameWorlds); }, false));
            buttons.Controls.Add(Theme.BigButton("Combine ticked maps", delegate { Try(CombineTicked); }, true));
            undo = Theme.BigButton("Undo", delegate { Try(Undo); }, false);
            buttons.Controls.Add(undo);
            buttons.Controls.Add(Theme.BigButton("Save a Map Pack…", delegate { Try(SavePack); }, false));
            buttons.Controls.Add(Theme.BigButton("Open a Map Pack…", delegate { Try(OpenPack); }, false));
            // About opens its own dialog and is the only button whose action is not wrapped in
            // Try.
            buttons.Controls.Add(Theme.BigButton("About", delegate { using (AboutForm a = new AboutForm()) a.ShowDialog(this); }, false));

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Void };
            row.Controls.Add(Theme.Text("Put maps into:", Theme.Body(11f), Theme.Ash));
            target.DropDownStyle = ComboBoxStyle.DropDownList;
            target.Width = Theme.Px(720);
            target.Font = Theme.Body(10.5f);
            target.BackColor = Theme.Card;
            target.ForeColor = Theme.Bone;
            // Picking another copy re-checks whether that copy has a backup, so the Undo button
            // follows the copy shown.
            target.SelectedIndexChanged += delegate { UpdateUndo(); };
            row.Controls.Add(target);

            list.Dock = DockStyle.Fill;
            list.CheckOnClick = true;
            list.HorizontalScrollbar = true;
            list.Font = Theme.Body(10f);
            list.BackColor = Theme.Card;
            list.ForeColor = Theme.Bone;

            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            // No wrapping plus both scroll bars keeps each report line on one screen line, so long
            // paths scroll sideways instead of breaking.
            details.WordWrap = false;
            details.ScrollBars = ScrollBars.Both;
            details.Font = Theme.Body(10f);
            details.BackColor = Theme.Forge;
            details.ForeColor = Theme.Bone;

            Add(col, Theme.Text("ElteVel", Theme.Heading(18f), Theme.GoldBright), SizeType.AutoSize, 0);
            Add(col, Theme.Text(Words.Author, Theme.Soft(10.5f), Theme.Ash), SizeType.AutoSize, 0);
            // Room for two rows of buttons.
            Add(col, buttons, SizeType.Absolute, Theme.Px(128));
            Add(col, row, SizeType.AutoSize, 0);
            // After the auto-sized and fixed rows take their space, the list gets 45 percent and
            // the details 55 percent of the remaining height.
            Add(col, list, SizeType.Percent, 45);
            Add(col, details, SizeType.Percent, 55);
            Add(col, status, SizeType.AutoSize, 0);
            Controls.Add(col);

            // The staging folder is cleaned once at load, before the first scan and before any
            // combine can write a new staging folder. The first scan goes through Try, the same as
            // a button click.
            Load += delegate
            {
                Restore.CleanStaging();
                Try(delegate { FindMaps(null); });
            };
        }

        /// <summary>
        /// A one-column table places each added control in the next row, and RowStyles is indexed
        /// by row, so adding the style and the control together keeps the nth style on the nth
        /// control.
        /// </summary>
        static void Add(TableLayoutPanel t, Control c, SizeType size, float height)
        {
            t.RowStyles.Add(new RowStyle(size, height));
            t.Controls.Add(c);
        }

        // The classes' own messages are written for the user; the window stays usable.
        void Try(Action job)
        {
            // Only these four exception types are caught; any other kind passes on to the caller.
            // The finally clears the status line after success, after failure and after an early
            // return such as a cancelled dialog.
            try { job(); }
            catch (Exception e) when (e is InvalidOperationException || e is InvalidDataException || e is IOException || e is UnauthorizedAccessException)
            {
                // A failed install can leave a backup to undo. Jobs that succeed refresh it in
                // FindMaps.
                UpdateUndo();
                MessageBox.Show(this, e.Message, "ElteVel");
            }
            finally { status.Text = ""; }
        }

        /// <summary>
        /// Sets the status line and lets the window handle pending messages, so the text is painted
        /// during long work on the UI thread. Queued clicks also run at that point, which means a
        /// button can start a job while another job is still running.
        /// </summary>
        void Progress(string text)
        {
            status.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// A multiline TextBox breaks lines only at CRLF, so the text is first reduced to bare LF
        /// and then every LF becomes CRLF. The first step keeps existing CRLFs from doubling:
        /// "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
        /// </summary>
        void Say(string text) { details.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"); }

        /// <summary>
        /// Returns null when nothing is picked, which is the state Fill leaves when there is no
        /// writable copy. Otherwise the index maps through targets, which Fill keeps in step with
        /// the drop-down items.
        /// </summary>
        GameCopy Target() { return target.SelectedIndex < 0 ? null : targets[target.SelectedIndex]; }

        void UpdateUndo()
        {
            GameCopy g = Target();
            // Undo is enabled only when a copy is picked and Restore lists a backup folder that
            // Util.SamePath matches to that copy's game folder.
            undo.Enabled = g != null && Restore.UndoableGameDirs().Any(d => Util.SamePath(d, g.GameDir));
        }

        // ---- find ----

        void FindMaps(string head)
        {
            copies = Finder.FindAll(folders);
            foreach (GameCopy g in copies)
            {
                Progress("Reading the maps of " + g.Name + "...");
                // Only found copies are rescanned; opened packs keep the maps they were opened
                // with.
                MapScan.ScanGameCopy(g, true);
            }
            Fill();
            StringBuilder s = new StringBuilder();
            if (head != null) s.AppendLine(head).AppendLine();
            foreach (GameCopy g in copies.Concat(packs))
            {
                s.AppendLine(Words.GameCopyLine(g));
                if (!string.IsNullOrEmpty(g.Loader)) s.AppendLine("    Loader: " + g.Loader);
                s.AppendLine("    " + Util.Mask(g.GameDir));
                foreach (string n in g.Notes) s.AppendLine("    " + n);
                // When Safety.HeldLocks counts any lock on the copy's folder, only a warning line
                // is added; nothing here stops a later change to that copy.
                if (Safety.HeldLocks(g.GameDir) > 0) s.AppendLine("    Warning: a running game has worlds of this copy open. Close Minecraft before you change its maps.");
                // The format versions are appended only when the map lists at least one dimension.
                foreach (MapEntry m in g.Maps) s.AppendLine("    - " + Words.Title(m) + (m.Dims.Count == 0 ? "" : "  (" + Words.Versions(m) + ")"));
                s.AppendLine();
            }
            // This checks only the found copies, so the hint appears even when opened packs are
            // listed.
            if (copies.Count == 0) s.AppendLine("No game copy was found. Use \"Add your folder…\" for a game folder of your own.");
            Say(s.ToString());
        }

        // The list and the drop-down, from the copies found and the Map Packs opened.
        void Fill()
        {
            // Found copies come first and opened packs after, and shown flattens their maps in
            // that order. For example, two copies with 2 and 1 maps and a pack with 3 give list
            // items 0-1, 2 and 3-5.
            List<GameCopy> all = copies.Concat(packs).ToList();
            shown = all.SelectMany(g => g.Maps).ToList();
            list.Items.Clear();
            foreach (MapEntry m in shown) list.Items.Add(Words.Line(m));

            // The copy picked before stays picked, so Undo follows the copy a map was put into.
            GameCopy was = Target();
            // Read-only copies, such as those opened from a Map Pack, can be ticked as pieces but
            // are kept out of the drop-down, so nothing is ever installed into them.
            targets = all.Where(g => !g.ReadOnly).ToList();
            target.Items.Clear();
            foreach (GameCopy g in targets) target.Items.Add(Words.GameCopyLine(g));
            // Each FindMaps makes new GameCopy objects, so the earlier pick is found again by
            // folder path and not by reference. If that folder is gone the first copy is picked,
            // and with no copies the index is -1.
            int keep = was == null ? -1 : targets.FindIndex(g => Util.SamePath(g.GameDir, was.GameDir));
            target.SelectedIndex = keep >= 0 ? keep : targets.Count > 0 ? 0 : -1;
            // Setting the index may raise no change event, for instance when the drop-down stays
            // empty, so Undo is refreshed here explicitly.
            UpdateUndo();
        }

        void AddFolder()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The folder is tried against a throwaway list and kept only when it yields at
                // least one copy. It is then stored for this run and the full search runs again,
                // which lets the search drop it when a launcher already lists the same folder.
                if (Finder.AddFolder(new List<GameCopy>(), d.SelectedPath) == 0)
                {
                    MessageBox.Show(this, "No game copy was found in " + Util.Mask(d.SelectedPath) + ". Pick a game folder (the one holding saves, options.txt or xaero), or the folder above several of them.", "ElteVel");
                    return;
                }
                folders.Add(d.SelectedPath);
                FindMaps(null);
            }
        }

        // ---- same worlds ----

        void SameWorlds()
        {
            // Groups every listed map, including maps from opened packs. Each "maybe" map is
            // explained by its pairing with the first map of its group.
            GroupResult r = Grouper.Run(shown);
            StringBuilder s = new StringBuilder();
            foreach (MapGroup g in r.Groups)
            {
                s.AppendLine(g.Title);
                foreach (MapEntry m in g.Maps) s.AppendLine("    " + Words.Line(m));
                foreach (MapEntry m in g.Maybe) s.AppendLine("    Maybe the same: " + Words.Line(m) + " - " + r.Pair(g.Maps[0], m).Why);
                s.AppendLine();
            }
            if (r.Groups.Count == 0) s.AppendLine("There are no server maps with explored areas to compare.");
            Say(s.ToString());
        }

        // ---- combine, put in, undo ----

        void CombineTicked()
        {
            // CheckedIndices are item positions, turned into maps through shown; ticked maps from
            // opened packs count as pieces too.
            List<MapEntry> ticked = list.CheckedIndices.Cast<int>().Select(i => shown[i]).ToList();
            GameCopy g = Target();
            // The job needs at least two ticked maps and a picked writable copy; with fewer it
            // only shows the hint.
            if (ticked.Count < 2 || g == null)
            {
                MessageBox.Show(this, "Tick two or more maps of one server world, and pick the game copy to put the combined map into.", "ElteVel");
                return;
            }
            // Each combine stages into a new folder under StagingRoot, named by the local date and
            // time to the second.
            string staging = Path.Combine(Restore.StagingRoot, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            // The output format is chosen by Combine.FormatFor from the picked copy's game
            // version, not from the pieces' own formats.
            CombineReport rep = Combine.Run(ticked, staging, Combine.FormatFor(g.McVersion), Progress);

            StringBuilder s = new StringBuilder();
            s.AppendLine("Combined " + Util.Plural(ticked.Count, "map", "maps") + (rep.ProofOk ? ", every area proven." : ", not every area could be proven."));
            s.AppendLine("Map areas: " + rep.Areas + " (" + rep.AreasCombined + " combined, " + rep.AreasCopied + " copied, " + rep.AreasKeptNewer + " kept from the newest piece), cave map areas: " + rep.CaveAreas);
            s.AppendLine("Tiles: " + rep.TilesBefore.ToString("N0") + " in the pieces, " + rep.TilesAfter.ToString("N0") + " in the combined map, " + rep.TilesUnion.ToString("N0") + " known to at least one piece");
            foreach (KeyValuePair<string, long> w in rep.TilesPerWorld) s.AppendLine("    " + w.Key + ": " + Util.Plural(w.Value, "tile", "tiles"));
            s.AppendLine("Waypoints: " + rep.WaypointsBefore + " in the pieces, " + rep.WaypointsAfter + " kept, " + rep.WaypointDuplicates + " duplicates dropped");
            foreach (string n in rep.Notes) s.AppendLine(n);
            foreach (string p in rep.Problems) s.AppendLine("Problem: " + p);
            Say(s.ToString());

            List<Nbt.ServerEntry> servers;
            // Restore.PickAddress chooses from the ticked maps' addresses, given the target's game
            // folder. When it gives null, the address of the piece with the latest Newest is used;
            // First cannot fail because at least two maps are ticked. servers is not read here.
            string address = Restore.PickAddress(g.GameDir, ticked.Select(m => m.Address), out servers)
                          ?? ticked.OrderByDescending(m => m.Newest).First().Address;
            // Declining leaves the staged result where Combine.Run wrote it and installs nothing;
            // the report stays in the details box.
            if (MessageBox.Show(this, "Put the combined map into " + g.Name + " for " + address + "?", "ElteVel", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            RestoreResult r = Restore.Run(staging, g.GameDir, address, Progress);
            // The rescan shows the installed map, and its Fill refreshes the Undo button for the
            // copy that was just changed.
            FindMaps(r.Summary);
        }

        void Undo()
        {
            GameCopy g = Target();
            if (g == null) return;
            if (MessageBox.Show(this, "Give " + g.Name + " back the map it had before the last combine?", "ElteVel", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The text Restore.Undo returns heads the fresh report, and the rescan updates the
            // Undo button.
            FindMaps(Restore.Undo(g.GameDir));
        }

        // ---- Map Packs ----

        void SavePack()
        {
            using (SaveFileDialog d = new SaveFileDialog { Filter = PackFilter, DefaultExt = MapPack.Ext })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Only the found copies' maps are offered, not the maps of opened packs;
                // MapPack.Save decides which of them go into the pack.
                PackInfo p = MapPack.Save(copies.SelectMany(g => g.Maps).ToList(), d.FileName, Progress);
                StringBuilder s = new StringBuilder();
                s.AppendLine("Saved " + Util.Plural(p.Maps.Count, "map", "maps") + " into " + Util.Mask(d.FileName) + " (" + Util.Plural(p.Bytes, "byte", "bytes") + ").");
                s.AppendLine().AppendLine("Map Packs in this folder:");
                // Lists every pack in the chosen folder, including the one just saved; where Saved
                // is null, only Tool is printed.
                foreach (PackInfo i in MapPack.InFolder(Path.GetDirectoryName(d.FileName)))
                    s.AppendLine("    " + Path.GetFileName(i.File) + " - " + (i.Saved == null ? i.Tool : "saved " + i.Saved + " by " + i.Tool));
                Say(s.ToString());
            }
        }

        void OpenPack()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = PackFilter })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The pack is peeked first so the user sees its map count, save time and tool
                // before MapPack.Open runs. A pack that is refused raises InvalidDataException,
                // which Try turns into a message.
                PackInfo p = MapPack.Peek(d.FileName);
                if (MessageBox.Show(this, p.File + " holds " + Util.Plural(p.Maps.Count, "map", "maps") + ", saved " + p.Saved + " by " + p.Tool + ". Open it?", "ElteVel", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                List<GameCopy> made = MapPack.Open(d.FileName);
                // Nothing checks for a pack that was opened before, so opening the same pack twice
                // lists its maps twice.
                packs.AddRange(made);
                Fill();
                // Say turns these bare line breaks into the CRLF the box needs.
                Say("Opened " + p.File + ". Its maps are in the list, read-only: tick them to combine them.\n\n" + string.Join("\n", made.SelectMany(g => g.Maps).Select(Words.Line)));
            }
        }
    }
}
