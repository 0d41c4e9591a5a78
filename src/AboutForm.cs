using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElteVel
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About ElteVel";
            BackColor = Theme.Void;
            ForeColor = Theme.Bone;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;

            // Brand.AppIcon returns null when the icon resource is missing, and the form then
            // keeps its default icon.
            Icon ic = Brand.AppIcon();
            if (ic != null) Icon = ic;

            FlowLayoutPanel col = new FlowLayoutPanel();
            col.FlowDirection = FlowDirection.TopDown;
            // With wrapping off, the flow stays a single column however tall it grows, and
            // AutoSize lets the panel take the size of its contents.
            col.WrapContents = false;
            col.AutoSize = true;
            col.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            col.Padding = new Padding(Theme.Px(28), Theme.Px(22), Theme.Px(28), Theme.Px(18));
            col.BackColor = Theme.Void;
            col.Dock = DockStyle.Fill;

            PictureBox emblem = new PictureBox();
            emblem.Image = Brand.Picture("emblem_256.png");
            // A form does not dispose its icon or a picture box's image, so they go with the form.
            Disposed += delegate { if (emblem.Image != null) emblem.Image.Dispose(); if (ic != null) ic.Dispose(); };
            emblem.SizeMode = PictureBoxSizeMode.Zoom;
            emblem.Size = new Size(Theme.Px(176), Theme.Px(176));
            emblem.Margin = new Padding(0, 0, 0, Theme.Px(10));
            emblem.BackColor = Color.Transparent;
            col.Controls.Add(emblem);

            col.Controls.Add(Theme.Text("ElteVel", Theme.Heading(20f), Theme.GoldBright));
            col.Controls.Add(Theme.Text("Version " + Words.Version + "  ·  by BELTATRA (Alex Sample)", Theme.Body(11.5f), Theme.Bone));

            col.Controls.Add(Spacer());
            col.Controls.Add(Row("Website", Brand.Link("mapkeeper-author.example", Brand.Website, 11.5f)));
            col.Controls.Add(Row("Email", Brand.Link("author@mail.example", Brand.MailTo, 11.5f)));
            col.Controls.Add(Row("Mods", Brand.Link("sample-author on CurseForge", Brand.ModsPage, 11.5f)));

            col.Controls.Add(Spacer());
            col.Controls.Add(Theme.Text(Brand.Copyright, Theme.Body(11f), Theme.Bone));
            Label credit = Theme.Text(Words.Credit, Theme.Soft(11f), Theme.Ash);
            // A maximum height of 0 means no height limit, so only the width is capped and the
            // long credit wraps onto more lines instead of widening the dialog.
            credit.MaximumSize = new Size(Theme.Px(440), 0);
            col.Controls.Add(credit);
            Label note = Theme.Text("Map Keeper never goes online by itself. The links above open your browser or mail program only when you click them.", Theme.Body(9.5f), Theme.Ash);
            note.MaximumSize = new Size(Theme.Px(440), 0);
            col.Controls.Add(note);

            // AcceptButton and CancelButton both point at this button below, so Enter and Escape
            // close the dialog as well.
            Button close = Theme.BigButton("Close", delegate { Close(); }, true);
            close.Margin = new Padding(0, Theme.Px(12), 0, 0);
            col.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;

            Controls.Add(col);
            // With AutoSize and GrowAndShrink the form takes the size of the docked column rather
            // than a set size.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        /// <summary>
        /// An empty panel used only as a vertical gap between groups; its height is scaled through
        /// Theme.Px but its width of 10 is not.
        /// </summary>
        static Control Spacer()
        {
            return new Panel { Height = Theme.Px(10), Width = 10, BackColor = Theme.Void };
        }

        static Control Row(string label, Control link)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.WrapContents = false;
            row.BackColor = Theme.Void;
            row.Margin = new Padding(0, 0, 0, Theme.Px(4));
            Label l = Theme.Text(label, Theme.Body(11.5f), Theme.Ash);
            // The minimum width keeps each row's label at least this wide, so links in rows with
            // shorter labels line up.
            l.MinimumSize = new Size(Theme.Px(80), 0);
            row.Controls.Add(l);
            row.Controls.Add(link);
            return row;
        }
    }
}
