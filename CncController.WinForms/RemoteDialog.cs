/*
 * Edits the remote-access settings. The constructor fills the controls from AppSettings and a
 * status line, and switches the labels to English when that language is set. The caller reads
 * RemoteEnabled, Url and Key after the dialog closes with OK. btnOk_Click checks those values
 * first and sets OK only when they pass. Cancel closes the dialog with no checks.
 */
using CncController.App;
using CncController.Remote;

namespace CncController.WinForms;

/// <summary>Daljinski pristup: adresa i ključ za sajt.
/// Program se na tu adresu spaja kad to hoće; sam program je potpuno normalan i bez nje.</summary>
public partial class RemoteDialog : Form
{
    private readonly Language _language;

    public RemoteDialog(AppSettings settings, string status)
    {
        InitializeComponent();
        _language = settings.Language;

        if (_language == Language.English)
        {
            Text = "Remote access";
            lblInfo.Text =
                "The program connects to a website, so the CNC can be watched and stopped from a phone. " +
                "The program works the same when the website or the internet isn't there.";

            chkEnabled.Text = "Turn on remote access";
            lblUrl.Text = "Website address:";
            lblKey.Text = "Key:";
            chkShowKey.Text = "Show the key";
            btnOk.Text = "OK";
            btnCancel.Text = "Cancel";
        }

        Ui.FlattenButtons(this);
        Ui.Accent(btnOk, Ui.Blue);

        chkEnabled.Checked = settings.RemoteEnabled;
        txtUrl.Text = settings.RemoteUrl ?? "";
        txtKey.Text = settings.RemoteKey ?? "";
        lblStatus.Text = status;
    }

    public bool RemoteEnabled => chkEnabled.Checked;

    public string Url => txtUrl.Text.Trim().TrimEnd('/');

    public string Key => txtKey.Text.Trim();

    /// <summary>
    /// A checked box shows the key in plain text, and an unchecked one masks it again.
    /// </summary>
    private void chkShowKey_CheckedChanged(object sender, EventArgs e) => txtKey.UseSystemPasswordChar = !chkShowKey.Checked;

    private void btnOk_Click(object sender, EventArgs e)
    {
        // The address and key are checked only when remote access is on. When it is off, whatever
        // is typed is accepted as it is.
        if (chkEnabled.Checked)
        {
            if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            {
                Warn(Texts.T(_language, "Upiši adresu stranice, npr. https://cnc.primjer.ba", "Enter the website's address, e.g. https://cnc.example.com"));
                return;
            }

            // Plain http is allowed only for a loopback host such as localhost. Any other host
            // needs https.
            if (uri.Scheme == "http" && !uri.IsLoopback)
            {
                Warn(Texts.T(_language, "Preko interneta adresa mora počinjati sa https://.", "Over the internet the address must start with https://."));
                return;
            }

            if (Key.Length == 0)
            {
                Warn(Texts.T(_language, "Upiši ključ (isti kao Remote:DesktopKey na sajtu).", "Enter the key (the same as Remote:DesktopKey on the website)."));
                return;
            }
        }

        // Setting DialogResult closes the modal dialog. Each early return above leaves the dialog
        // open so the entry can be corrected.
        DialogResult = DialogResult.OK;
    }

    private void Warn(string text) => MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
