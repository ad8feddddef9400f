/*
 * Control panel for a GrblSimulator. The speed list, checkbox and buttons write straight into the
 * simulator. A 200 ms timer calls RefreshState, which reads the state, laser, position, simulated
 * time, restart count and countdown back into the labels. Texts.T picks each label's language.
 * When the user closes the panel, it is only hidden, so the same form and simulator can be shown
 * again.
 */
using CncController.App;
using GrblCore.Simulation;

namespace CncController.WinForms;

/// <summary>Panel simulatora: tjera vrijeme, restartuje Arduino, pravi smetnje da se vidi kako
/// se program ponaša i kad je sve iz daljine.</summary>
public partial class SimulatorForm : Form
{
    /// <summary>
    /// These are the time-scale choices. The combo box index maps one-to-one to this array.
    /// </summary>
    private static readonly double[] Speeds = [1, 2, 5, 10, 30, 60];
    private static readonly TimeSpan CompressorPeriod = TimeSpan.FromMinutes(15);
    private readonly GrblSimulator _simulator;
    private readonly Language _language;

    public SimulatorForm(GrblSimulator simulator, Language language)
    {
        InitializeComponent();
        _simulator = simulator;
        _language = language;

        Text = T("Simulirani Grbl ", "Simulated Grbl ") + (simulator.Firmware == SimulatedFirmware.Grbl11 ? "1.1" : "0.8c");

        if (language == Language.English)
        {
            lblSpeed.Text = "Time speed:";
            chkAutoRestart.Text = "Restart every 15 min (power glitches)";
            btnRestart.Text = "Restart the Arduino (power glitch)";
            btnCorrupt.Text = "Garble the next status";
            btnUnplug.Text = "Pull the USB cable";
        }

        Ui.FlattenButtons(this);
        Ui.Accent(btnRestart, Ui.Orange);

        cmbSpeed.Items.AddRange(Speeds.Select(s => (object)$"{s}×").ToArray());
        // A TimeScale that is not in the list falls back to the first entry, 1×. Selecting that
        // entry fires the change handler, which writes 1 back into the simulator.
        var index = Array.IndexOf(Speeds, simulator.TimeScale);
        cmbSpeed.SelectedIndex = index >= 0 ? index : 0;

        RefreshState();
    }

    public GrblSimulator Simulator => _simulator;

    private string T(string bosnian, string english) => Texts.T(_language, bosnian, english);

    private void cmbSpeed_SelectedIndexChanged(object sender, EventArgs e) => _simulator.TimeScale = Speeds[cmbSpeed.SelectedIndex];

    /// <summary>
    /// Unchecking sets RestartInterval to null, which turns automatic restarts off.
    /// </summary>
    private void chkAutoRestart_CheckedChanged(object sender, EventArgs e) => _simulator.RestartInterval = chkAutoRestart.Checked ? CompressorPeriod : null;

    private void btnRestart_Click(object sender, EventArgs e) => _simulator.Restart();

    private void btnCorrupt_Click(object sender, EventArgs e) => _simulator.CorruptNextStatus();

    private void btnUnplug_Click(object sender, EventArgs e) => _simulator.Unplug();

    private void timerRefresh_Tick(object sender, EventArgs e) => RefreshState();

    private void RefreshState()
    {
        var laser = _simulator.LaserOn;
        var state = _simulator.IsBooting ? T("pokreće se...", "starting...") : _simulator.State;

        lblState.Text = T("Stanje: ", "State: ") + state + "   ·   laser " + (laser ? T("UPALJEN", "ON") : T("ugašen", "off"));
        lblState.ForeColor = laser ? Ui.Red : SystemColors.ControlText;
        lblPosition.Text = T("Apsolutna pozicija: ", "Absolute position: ") + _simulator.MachinePosition;
        // Hours are printed as a whole number, so long runs keep counting past a day. For example,
        // 26 h 5 min 3 s shows as 26:05:03.
        lblTime.Text = T("Simulirano vrijeme: ", "Simulated time: ") + $"{(int)_simulator.Time.TotalHours}:{_simulator.Time:mm\\:ss}   ·   " + T("restarta: ", "restarts: ") + _simulator.Restarts;
        // The label is empty when NextRestartIn is null. A countdown of 2 min 7 s shows as "in
        // 2:07".
        lblNextRestart.Text = _simulator.NextRestartIn is { } next ? T("još ", "in ") + $"{(int)next.TotalMinutes}:{next:ss}" : "";
        // The unplug button is enabled only while the simulator reports a connection.
        btnUnplug.Enabled = _simulator.IsConnected;
    }

    // X ne gasi panel nego ga sakrije.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes by the user are cancelled. Closing at shutdown or with the owner still
        // disposes the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }
}
