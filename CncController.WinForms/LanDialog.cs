/*
 * Lets the user switch local-network access on, choose a port and a pairing code, and see the
 * resulting address, a QR code and the firewall state. The constructor translates the labels when
 * the language is English, loads the saved settings, then fills the address and firewall areas.
 * Changing the checkbox or the port redraws the address and QR code, and only a port change
 * rechecks the firewall. The caller reads LanEnabled, Port and Code after the dialog closes,
 * because the dialog does not write them back to the settings itself.
 */
using System.Drawing.Imaging;
using CncController.App;
using QRCoder;

namespace CncController.WinForms;

/// <summary>Dijalog za pristup računara programu direktno iz lokalne mreže (mobitel preko WiFi-a).</summary>
public partial class LanDialog : Form
{
    readonly Language _language;
    /// <summary>
    /// Status text from the caller, kept so that ShowFirewall can put it in front of the network
    /// hint every time it rebuilds lblStatus.
    /// </summary>
    readonly string _status;

    public bool LanEnabled => chkEnabled.Checked;
    public int Port => (int)numPort.Value;
    public string Code => txtCode.Text;

    public LanDialog(AppSettings settings, string status)
    {
        InitializeComponent();
        _language = settings.Language;
        if (_language == Language.English)
        {
            Text = "Local network";
            lblInfo.Text = "A phone or another computer on the same network (Wi-Fi) opens the program's page directly, without the website or the internet. The first time, it enters the code below or scans the QR code.";
            chkEnabled.Text = "Turn on access in the local network";
            lblCode.Text = "Code:";
            btnNewCode.Text = "New code";
            lblAddress.Text = "Address:";
            btnFirewall.Text = "Allow in firewall";
            btnOk.Text = "OK";
            btnCancel.Text = "Cancel";
        }
        Ui.FlattenButtons(this);
        Ui.Accent(btnOk, Ui.Blue);

        chkEnabled.Checked = settings.LanEnabled;
        // Setting a NumericUpDown value outside Minimum and Maximum throws, so a saved port of 80
        // is shown as 1024 and 70000 as 65535.
        numPort.Value = Math.Clamp(settings.LanPort, (int)numPort.Minimum, (int)numPort.Maximum);
        txtCode.Text = settings.LanCode ?? LanServer.NewCode();
        // Must be assigned before ShowFirewall below, which reads it.
        _status = status;

        ShowAddress();
        ShowFirewall();
    }

    void Inputs_Changed(object? sender, EventArgs e)
    {
        ShowAddress();
        // The checkbox cannot change the port, so only a port change needs a new firewall check,
        // while both inputs affect the address and QR code.
        if (sender == numPort) ShowFirewall();
    }

    /// <summary>Poruka da li je port za mobitel dozvoljen u firewallu, i dugme koje ga dozvoli.</summary>
    void ShowFirewall()
    {
        // Nullable result: true means allowed, false means blocked, and null means the check
        // failed; the button is shown for both false and null.
        var allowed = Firewall.IsPortAllowed(Port);
        lblFirewall.Text = allowed == true ? Texts.T(_language, $"Firewall: port {Port} je dozvoljen.", $"Firewall: port {Port} is allowed.")
                         : allowed == false ? Texts.T(_language, $"Firewall: port {Port} nije dozvoljen, pa mobitel ne može doći do stranice.", $"Firewall: port {Port} isn't allowed, so the phone can't reach the page.")
                         : Texts.T(_language, "Firewall: ne mogu provjeriti da li je port dozvoljen.", "Firewall: can't check whether the port is allowed.");
        lblFirewall.ForeColor = allowed == true ? Ui.Green : Ui.Orange;
        btnFirewall.Visible = allowed != true;

        // Drugi firewall na računaru i dalje može odbiti vezu, pa mu treba reći koji port da pusti;
        // Windows pravilo tu ne vrijedi.
        var others = Firewall.OtherFirewalls();
        // Another firewall replaces the Windows message and hides the button, because a Windows
        // rule would not help there; only the first one found is named.
        if (others is { Count: > 0 })
        {
            lblFirewall.Text = Texts.T(_language, $"Firewall je ovdje {others[0]}: u njemu dozvoli dolazne veze na port {Port} (TCP), Windows pravilo tu ne vrijedi.",
                $"The firewall here is {others[0]}: allow incoming connections on port {Port} (TCP) in it, a Windows rule doesn't count there.");
            lblFirewall.ForeColor = Ui.Orange;
            btnFirewall.Visible = false;
        }

        var networks = Firewall.PublicNetworks();
        var network = networks is { Count: > 0 } ? networks[0] : null;
        // With no network marked public, the hint only reminds the user that the phone must be on
        // the same network.
        var why = network == null ? Texts.T(_language, "Mobitel mora biti na istoj mreži kao ovaj računar.", "The phone must be on the same network as this computer.")
            : Texts.T(_language, $"Mreža „{network}“ je u Windowsu označena kao javna, pa Windows ne pušta mobitel. Ako je to kućna mreža: Postavke → Mreža i internet → WiFi → Privatna mreža.",
                    $"Windows treats the network \"{network}\" as public, so it doesn't let the phone in. If it is your home network: Settings → Network & internet → Wi-Fi → Private network.");
        lblStatus.Text = _status + Environment.NewLine + why;
    }

    void btnFirewall_Click(object? sender, EventArgs e)
    {
        UseWaitCursor = true;
        // Runs on the UI thread, so the wait cursor covers the call; ShowFirewall then refreshes
        // the label whether or not the rule was added.
        var ok = Firewall.AllowPort(Port);
        UseWaitCursor = false;
        ShowFirewall();
        if (!ok) MessageBox.Show(this, Texts.T(_language, "Pravilo u firewallu nije dodano.", "The firewall rule was not added."),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    void btnNewCode_Click(object? sender, EventArgs e)
    {
        txtCode.Text = LanServer.NewCode();
        ShowAddress();
    }

    void ShowAddress()
    {
        // Only the first address is used; with none there is no URL, and so placeholder text and
        // no QR code.
        var ip = LanServer.Addresses().FirstOrDefault();
        var url = ip == null ? null : $"http://{ip}:{Port}";
        txtAddress.Text = url ?? Texts.T(_language, "računar nije spojen na mrežu", "the computer isn't on a network");

        // The old bitmap is disposed before being replaced, and the picture is also cleared when
        // access is off or there is no network.
        picQr.Image?.Dispose();
        picQr.Image = null;
        if (url == null || !LanEnabled) return;

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url + "/?code=" + Code, QRCodeGenerator.ECCLevel.M);
        var qr = new PngByteQRCode(data);
        // Each QR module is drawn 8 pixels wide.
        var bytes = qr.GetGraphic(8);
        using var ms = new MemoryStream(bytes);
        using var img = Image.FromStream(ms);
        picQr.Image = new Bitmap(img); // slika mora da nadživi ulazni stream
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            // The QR bitmap is created by this form and is not held in components, so it is
            // released here.
            picQr.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
