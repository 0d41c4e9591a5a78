/*
 * Supplies one shared look for a Windows Forms interface: fixed colors, font factories and
 * builders for styled buttons and labels. Every pixel size goes through Px and every font size is
 * multiplied by Scale. The heading font family is looked up among installed fonts on first use and
 * then cached. The fonts feed the button and label builders.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElteVel {
// Theme
public static class Theme {
    /// <summary>
    /// Px and all four font factories multiply by this value, so at 1 sizes stay as written.
    /// </summary>
    public const float Scale = 1f;
    /// <summary>
    /// Scales a pixel value by Scale and rounds, e.g. with Scale = 1.25, 190 becomes 238; with
    /// Scale = 1 the value is unchanged.
    /// </summary>
    public static int Px(int v) { return (int)Math.Round(v * Scale); }

    public static readonly Color Void        = ColorTranslator.FromHtml("#070508");
    public static readonly Color Card        = ColorTranslator.FromHtml("#160c0e");
    public static readonly Color Forge       = ColorTranslator.FromHtml("#1c0c0e");
    public static readonly Color Edge        = ColorTranslator.FromHtml("#3a1e20");
    public static readonly Color Crimson     = ColorTranslator.FromHtml("#b21f26");
    public static readonly Color Gold        = ColorTranslator.FromHtml("#c9a24b");
    public static readonly Color GoldBright  = ColorTranslator.FromHtml("#e8c874");
    public static readonly Color Bone        = ColorTranslator.FromHtml("#ede7dd");
    public static readonly Color Ash         = ColorTranslator.FromHtml("#9c8f86");
    public static readonly Color SoftRed     = ColorTranslator.FromHtml("#ff8080");
    public static readonly Color Green       = ColorTranslator.FromHtml("#9fd39a");

    /// <summary>
    /// Stays null until HeadingFamily is first read; later reads skip the installed-font scan.
    /// </summary>
    static string headingFamily;
    public static string HeadingFamily
    {
        get
        {
            if (headingFamily == null)
            {
                using (var fonts = new System.Drawing.Text.InstalledFontCollection())
                {
                    var names = fonts.Families.Select(x => x.Name).ToList();
                    // Prefers Cinzel, then Georgia, and falls back to Segoe UI when neither is
                    // installed.
                    headingFamily = names.Contains("Cinzel") ? "Cinzel"
                                  : names.Contains("Georgia") ? "Georgia" : "Segoe UI";
                }
            }
            return headingFamily;
        }
    }

    /// <summary>
    /// Each call builds a new Font object.
    /// </summary>
    public static Font Heading(float size) { return new Font(HeadingFamily, size * Scale, FontStyle.Bold); }
    public static Font Body(float size)    { return new Font("Segoe UI", size * Scale, FontStyle.Regular); }
    public static Font BodyBold(float size) { return new Font("Segoe UI", size * Scale, FontStyle.Bold); }
    /// <summary>
    /// Italic Georgia, unless the heading lookup fell back to Segoe UI, which means Georgia is
    /// absent; in that case italic Segoe UI is used.
    /// </summary>
    public static Font Soft(float size)    { return new Font(HeadingFamily == "Segoe UI" ? "Segoe UI" : "Georgia", size * Scale, FontStyle.Italic); }

    public static Button BigButton(string text, EventHandler click, bool primary)
    {
        var b = new Button();
        b.Text = text;
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The minimum size is scaled, 190 by 52 at Scale 1, but the padding and margin below are
        // not.
        b.MinimumSize = new Size(Px(190), Px(52));
        b.Padding = new Padding(14, 6, 14, 6);
        b.Margin = new Padding(0, 0, 12, 10);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        // Primary buttons get a gold border on dark brown; others get a crimson border on Forge.
        b.FlatAppearance.BorderColor = primary ? Gold : Crimson;
        b.FlatAppearance.MouseOverBackColor = Gold;
        b.BackColor = primary ? ColorTranslator.FromHtml("#2a1a12") : Forge;
        b.ForeColor = GoldBright;
        b.Font = BodyBold(12.5f);
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        // Hovering turns the background Gold, so the text switches to Void to stay readable, and
        // MouseLeave restores it.
        b.MouseEnter += (s, e) => { b.ForeColor = Void; };
        b.MouseLeave += (s, e) => { b.ForeColor = GoldBright; };
        // With a null handler the button is returned with no Click handler.
        if (click != null) b.Click += click;
        return b;
    }

    public static Label Text(string text, Font font, Color color)
    {
        // The transparent background lets the parent's color show through, and the 4-pixel bottom
        // margin spaces out stacked labels.
        return new Label { Text = text, Font = font, ForeColor = color,
            BackColor = Color.Transparent, AutoSize = true,
            Margin = new Padding(0, 0, 0, 4) };
    }
}

public enum Verdict { Same, Maybe, Different }
}
