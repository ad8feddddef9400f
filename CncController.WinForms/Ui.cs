using System.Drawing;
using System.Windows.Forms;

namespace CncController.WinForms;

/// <summary>
/// Flat custom buttons for the whole app.
/// </summary>
internal static class Ui
{
    public static readonly Color Green = Color.FromArgb(46, 125, 50);
    public static readonly Color Blue = Color.FromArgb(21, 101, 192);
    public static readonly Color Orange = Color.FromArgb(230, 108, 0);
    public static readonly Color Red = Color.FromArgb(198, 40, 40);
    public static readonly Color Grey = Color.FromArgb(117, 117, 117);

    private static readonly Color Border = Color.FromArgb(173, 173, 173);
    private static readonly Color Hover = Color.FromArgb(229, 241, 251);
    private static readonly Color Pressed = Color.FromArgb(204, 228, 247);
    private static readonly Color DisabledBack = Color.FromArgb(230, 230, 230);

    /// <summary>Makes every button in the tree a plain flat button.</summary>
    public static void FlattenButtons(Control root)
    {
        // Walks the whole control tree, so buttons nested inside panels or group boxes are
        // flattened too.
        foreach (Control c in root.Controls)
        {
            if (c is Button b) Plain(b);
            FlattenButtons(c);
        }
    }

    /// <summary>A white flat button with a light-blue hover, the default.</summary>
    public static void Plain(Button b)
    {
        // Unhooking before styling means a button that was accented earlier stops repainting
        // itself when its enabled state changes.
        b.EnabledChanged -= OnEnabledChanged;    // Accent() may have hooked it
        // Only a Tag holding an Action marks an accented button; any other Tag value is left
        // untouched.
        if (b.Tag is Action)                     // ...and stale accent restylings
        {
            b.Tag = null;
            b.Font = new Font(b.Font, FontStyle.Regular);
        }
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.BackColor = Color.White;
        b.ForeColor = SystemColors.ControlText;
        b.FlatAppearance.BorderColor = Border;
        b.FlatAppearance.MouseOverBackColor = Hover;
        b.FlatAppearance.MouseDownBackColor = Pressed;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>A coloured flat button (white text, darker when pressed),
    /// and bold text. The disabled state is restyled here, not by WinForms:
    /// disabled buttons are greys.</summary>
    public static void Accent(Button b, Color color)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.Font = new Font(b.Font, FontStyle.Bold);
        // Hover is a quarter lighter and pressed a tenth darker than the base colour, so every
        // accent colour keeps the same feel.
        b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.25f);
        b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(color, 0.1f);
        b.Cursor = Cursors.Hand;
        // Unhooking first keeps repeated Accent calls from stacking several handlers on one
        // button.
        b.EnabledChanged -= OnEnabledChanged;
        // The restyling is kept in Tag so OnEnabledChanged can find it, and Plain uses it as the
        // sign that a button was accented, so Tag can't hold anything else on an accented button.
        b.Tag = (Action)(() =>
        {
            b.BackColor = b.Enabled ? color : DisabledBack;
            b.ForeColor = b.Enabled ? Color.White : Grey;
            b.FlatAppearance.BorderColor = b.Enabled ? color : Border;
        });
        b.EnabledChanged += OnEnabledChanged;
        ((Action)b.Tag)();
    }

    /// <summary>
    /// Does nothing for buttons whose Tag holds no Action.
    /// </summary>
    private static void OnEnabledChanged(object? sender, EventArgs e)
    {
        if (sender is Button b && b.Tag is Action a) a();
    }
}
