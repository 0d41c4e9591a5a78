/*
 * Holds fixed contact strings and helpers that load embedded images and the icon, build themed
 * link labels and open a target through the shell. Link wires each label's click to Open, which
 * shows failures in a message box instead of throwing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ElteVel
{
    public static class Brand
    {
        public const string Website = "https://mapkeeper-author.example";
        public const string Email = "author@mail.example";
        public const string ModsPage = "https://www.curseforge.com/members/sample-author/projects";
        public const string Copyright = "© 2026 BELTATRA";

        public static Image Picture(string name)
        {
            // The resource is looked up by its exact manifest name; when none matches, null is
            // returned and callers must cope with a missing image.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (s == null) return null;
            return Image.FromStream(s);
        }

        public static Icon AppIcon()
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mapkeeper.ico");
            if (s == null) return null;
            return new Icon(s);
        }

        /// <summary>
        /// The subject is escaped so it stays a valid URI, e.g. "ElteVel 1.0.0" becomes
        /// "ElteVel%201.0.0".
        /// </summary>
        public static string MailTo { get { return "mailto:" + Email + "?subject=" + Uri.EscapeDataString("ElteVel " + Words.Version); } }

        public static void Open(string target)
        {
            // UseShellExecute hands the target to the system's default handler, which lets both
            // web addresses and mailto strings open.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception e) { MessageBox.Show("Could not open " + target + ": " + e.Message, "ElteVel"); }
        }

        public static LinkLabel Link(string text, string target, float size)
        {
            LinkLabel l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.Font = Theme.Body(size);
            l.LinkColor = Theme.Gold;
            l.ActiveLinkColor = Theme.GoldBright;
            // The visited colour equals the normal colour, so a link looks unchanged after it has
            // been clicked.
            l.VisitedLinkColor = Theme.Gold;
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0, 0, 0, 0);
            l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.LinkClicked += delegate { Open(target); };
            return l;
        }
    }
}
