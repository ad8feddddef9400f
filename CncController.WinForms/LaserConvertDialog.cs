/*
 * Shows one grid row per ArtCAM toolpath with an editable feed, checks every feed as a whole
 * number from 1 to MaxFeed, and when Convert is clicked collects the feeds in row order into
 * FeedRates and closes with OK. Toolpath 1 starts with firstFeed and every other toolpath starts
 * with otherFeed.
 */
using CncController.App;
using GrblCore;

namespace CncController.WinForms;

/// <summary>Dijalog koji pita brzinu (feed) zasebno za svaku putanju alata iz originalnog ArtCAM fajla (M3/M5).</summary>
public partial class LaserConvertDialog : Form
{
    const int MaxFeed = 10000;
    readonly Language _language;

    /// <summary>Brzina za svaku putanju alata, redom kao u tabeli.</summary>
    public IReadOnlyList<int> FeedRates { get; private set; } = Array.Empty<int>();

    public LaserConvertDialog(string fileName, IReadOnlyList<ArtCamToolpath> toolpaths, int firstFeed, int otherFeed, Language language)
    {
        InitializeComponent();
        _language = language;
        if (language == Language.English)
        {
            lblInfo.Text = "This is an original ArtCAM file. Plunging into the material switches the laser on (M3), lifting switches it off (M5), and Z is removed. Enter a speed (feed) for each toolpath.";
            colNumber.HeaderText = "Toolpath";
            colTool.HeaderText = "Tool (from ArtCAM)";
            colContours.HeaderText = "Contours";
            colPasses.HeaderText = "Passes";
            btnConvert.Text = "Convert and save...";
            btnCancel.Text = "Cancel";
        }
        Ui.FlattenButtons(this);
        Ui.Accent(btnConvert, Ui.Blue);
        Text = Texts.T(language, "Konverzija za laser - ", "Conversion for the laser - ") + fileName;

        // An empty list gets one placeholder toolpath numbered 1, so the grid shows one row filled
        // with firstFeed and FeedRates has at least one value.
        if (toolpaths.Count == 0)
            toolpaths = [new ArtCamToolpath(1, null, 0, 0)];
        foreach (var toolpath in toolpaths)
            gridToolpaths.Rows.Add(toolpath.Number, toolpath.Tool ?? "-", toolpath.Contours, toolpath.Passes,
                toolpath.Number == 1 ? firstFeed : otherFeed);
    }

    void gridToolpaths_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (e.ColumnIndex != colFeed.Index) return;
        // Only the feed column is checked: "0", "-5", "10001" and "12.5" all fail, and setting
        // Cancel keeps the user in the cell until it is corrected.
        var ok = int.TryParse(e.FormattedValue?.ToString(), out var feed) && feed is > 0 and <= MaxFeed;
        gridToolpaths.Rows[e.RowIndex].ErrorText = ok ? ""
            : Texts.T(_language, $"Feed mora biti cijeli broj od 1 do {MaxFeed}.", $"The feed must be a whole number from 1 to {MaxFeed}.");
        e.Cancel = !ok;
    }

    void btnConvert_Click(object? sender, EventArgs e)
    {
        // A cell still being edited is committed by EndEdit, which fails when CellValidating
        // cancels, so no feeds are collected while any value is invalid.
        if (!ValidateChildren() || (gridToolpaths.IsCurrentCellDirty && !gridToolpaths.EndEdit()))
            return;
        // Convert.ToInt32 accepts both the int stored by the constructor and the text left by an
        // edit.
        FeedRates = gridToolpaths.Rows.Cast<DataGridViewRow>()
            .Select(r => Convert.ToInt32(r.Cells[colFeed.Index].Value)).ToList();
        // Setting DialogResult on a modal form closes it and returns OK to the caller.
        DialogResult = DialogResult.OK;
    }
}
