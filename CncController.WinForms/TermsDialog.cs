/*
 * Shows the terms of use, laser safety and privacy text in Bosnian or English and returns OK only
 * through the Accept button, which stays disabled until the acceptance box is ticked. The designer
 * code builds every control with Bosnian texts, and the constructor then swaps in English texts
 * when English is chosen. Button styling must run after the controls exist and in a set order, so
 * that the accent on Accept is not undone. After the dialog closes, the caller reads
 * CheckForUpdates to get the state of the update box.
 */
using CncController.App;

namespace CncController.WinForms;

/// <summary>
/// Terms of use, laser safety and privacy, which the user has to accept.
/// </summary>
public class TermsDialog : Form
{
    public const int Version = 2;

    /// <summary>
    /// Never assigned in this class, so it stays null and Dispose relies on the null-conditional
    /// call.
    /// </summary>
    private System.ComponentModel.IContainer? components;
    private TextBox txtTerms = null!;
    private CheckBox chkAccept = null!;
    private CheckBox chkUpdates = null!;
    private Button btnAccept = null!;
    private Button btnDecline = null!;

    /// <summary>
    /// Each empty string becomes a blank line between paragraphs when the lines are joined in the
    /// constructor.
    /// </summary>
    private static readonly string[] Bosnian = new[]
    {
        "The Lorletro Workshop - CNC Controller", "",
        "USLOVI KORIŠTENJA", "",
        "Program je besplatan. Koristiš ga na vlastitu odgovornost, bez ikakve garancije. Autor ne odgovara za štetu na CNC-u, materijalu, prostoru ili osobama.", "",
        "Program šalje komande tvom Grbl kontroleru i ne zna da li je CNC ispravno sastavljen i podešen. Prije prvog posla provjeri Grbl postavke ($$) i probaj posao sa ugašenim laserom (Okvir).", "",
        "SIGURNOST LASERA", "",
        "• Laserski zrak i njegov odsjaj oštećuju oči i kožu, i trajno. Dok laser radi, svi u prostoriji nose zaštitne naočale za talasnu dužinu i snagu tvog lasera.",
        "• Laser može zapaliti materijal. Drži aparat za gašenje požara na dohvat ruke. Ne ostavljaj laser da radi bez nadzora; ako ga ipak ostaviš (npr. preko noći), to je na tvoju odgovornost.",
        "• Dim i pare su štetni, a od nekih materijala otrovni. Radi uz odsis ili ventilaciju prema van. PVC i vinil nikad ne reži ni graviraj laserom.",
        "• „Hitni stop“ u programu i na mobitelu šalje Grbl reset. On ne zamjenjuje fizički prekidač za nuždu na samom CNC-u, koji mora postojati i biti na dohvat ruke.",
        "• Pristup sa mobitela (preko sajta ili lokalne mreže) može kasniti ili se prekinuti. Ne oslanjaj se na njega za zaustavljanje u nuždi.", "",
        "PRIVATNOST", "",
        "Program ne šalje tvoje podatke, fajlove ni poslove nikome. Sam se spaja samo na mahalaworkshop.example, da provjeri ima li nove verzije (pri pokretanju i svakih 12 sati); tada šalje ime programa, verziju i vrstu Windowsa, a server vidi tvoju IP adresu kao kod svakog web zahtjeva. To možeš isključiti ispod („Provjeravaj nove verzije“) ili u settings.json (\"CheckForUpdates\": false).",
        "Stranica u lokalnoj mreži radi samo kad je ti uključiš i samo unutar tvoje mreže.", "",
        "Klikom na „Prihvatam“ potvrđuješ da si ovo pročitao i da preuzimaš odgovornost za rad sa CNC-om i laserom.",
    };

    /// <summary>
    /// Follows the Bosnian array paragraph for paragraph, so both languages show the same layout.
    /// </summary>
    private static readonly string[] English = new[]
    {
        "The Lorletro Workshop - CNC Controller", "",
        "TERMS OF USE", "",
        "The program is free. You use it at your own risk, without any warranty. The author is not liable for damage to the CNC, the material, the premises or people.", "",
        "The program sends commands to your Grbl controller and cannot know whether the CNC is built and set up correctly. Before the first job, check Grbl's settings ($$) and try the job with the laser off (Frame).", "",
        "LASER SAFETY", "",
        "• The laser beam and its reflections damage eyes and skin, permanently. While the laser runs, everyone in the room wears safety glasses for your laser's wavelength and power.",
        "• The laser can set the material on fire. Keep a fire extinguisher within reach. Don't leave the laser running unattended; if you do anyway (e.g. overnight), it is at your own risk.",
        "• Smoke and fumes are harmful, from some materials toxic. Work with extraction or ventilation to the outside. Never cut or engrave PVC or vinyl with a laser.",
        "• \"Emergency stop\" in the program and on the phone sends a Grbl reset. It does not replace a physical emergency stop switch on the CNC itself, which must exist and be within reach.",
        "• Access from a phone (through the website or the local network) can lag or drop. Don't rely on it to stop in an emergency.", "",
        "PRIVACY", "",
        "The program doesn't send your data, files or jobs to anyone. The only connection it makes on its own is to mahalaworkshop.example, to check for a new version (at start and every 12 hours); it sends the program's name, version and type of Windows, and the server sees your IP address as with any web request. You can turn this off below (\"Check for new versions\") or in settings.json (\"CheckForUpdates\": false).",
        "The page in the local network runs only when you turn it on, and only inside your network.", "",
        "By clicking \"Accept\" you confirm that you have read this and take responsibility for working with the CNC and the laser.",
    };

    /// <param name="checkForUpdates">Whether the update-check box starts
    /// ticked.</param>
    public TermsDialog(Language language, bool checkForUpdates)
    {
        InitializeComponent();
        // Must come before Accent, because Plain drops any accent hook and restyling; in the
        // reverse order Accept would end up plain white.
        Ui.FlattenButtons(this);
        // Accept starts disabled, so it starts grey; Accent's EnabledChanged hook turns it blue
        // once the box is ticked.
        Ui.Accent(btnAccept, Ui.Blue);
        // Any other language keeps the Bosnian texts set in InitializeComponent.
        if (language == Language.English)
        {
            Text = "Terms of use and laser safety";
            chkAccept.Text = "I have read this and accept it";
            chkUpdates.Text = "Check for new versions (mahalaworkshop.example)";
            btnAccept.Text = "Accept";
            btnDecline.Text = "Cancel";
        }
        chkUpdates.Checked = checkForUpdates;
        // A multiline TextBox breaks lines on Environment.NewLine, so joining the array on it puts
        // each entry on its own line.
        txtTerms.Text = string.Join(Environment.NewLine, language == Language.English ? English : Bosnian);
        // Puts the caret at the start with an empty selection.
        txtTerms.Select(0, 0);
    }

    /// <summary>Whether the check-for-updates box is ticked.</summary>
    public bool CheckForUpdates => chkUpdates.Checked;

    private void chkAccept_CheckedChanged(object sender, EventArgs e)
    {
        // Enabled follows the tick in both directions, so unticking makes Accept unusable again
        // and grey again.
        btnAccept.Enabled = chkAccept.Checked;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the container is disposed here; the controls are disposed through the form's
            // own disposal in base.Dispose.
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Accept carries DialogResult.OK and Decline carries Cancel, so either button closes the
    /// dialog with its result, and CancelButton maps Escape to Cancel.
    /// </summary>
    private void InitializeComponent()
    {
        txtTerms = new TextBox();
        chkAccept = new CheckBox();
        chkUpdates = new CheckBox();
        btnAccept = new Button();
        btnDecline = new Button();
        SuspendLayout();
        // 
        // txtTerms
        // 
        txtTerms.BackColor = SystemColors.Window;
        txtTerms.Location = new Point(12, 12);
        txtTerms.Multiline = true;
        txtTerms.Name = "txtTerms";
        txtTerms.ReadOnly = true;
        txtTerms.ScrollBars = ScrollBars.Vertical;
        txtTerms.Size = new Size(536, 420);
        txtTerms.TabStop = false;
        // 
        // chkAccept
        // 
        chkAccept.AutoSize = true;
        chkAccept.Location = new Point(12, 444);
        chkAccept.Name = "chkAccept";
        chkAccept.TabIndex = 0;
        chkAccept.Text = "Pročitao sam ovo i prihvatam";
        chkAccept.CheckedChanged += chkAccept_CheckedChanged;
        // 
        // chkUpdates
        // 
        chkUpdates.AutoSize = true;
        chkUpdates.Location = new Point(12, 469);
        chkUpdates.Name = "chkUpdates";
        chkUpdates.TabIndex = 1;
        chkUpdates.Text = "Provjeravaj nove verzije (mahalaworkshop.example)";
        // 
        // btnAccept
        // 
        btnAccept.DialogResult = DialogResult.OK;
        btnAccept.Enabled = false;
        btnAccept.Location = new Point(364, 476);
        btnAccept.Name = "btnAccept";
        btnAccept.Size = new Size(89, 30);
        btnAccept.TabIndex = 2;
        btnAccept.Text = "Prihvatam";
        // 
        // btnDecline
        // 
        btnDecline.DialogResult = DialogResult.Cancel;
        btnDecline.Location = new Point(459, 476);
        btnDecline.Name = "btnDecline";
        btnDecline.Size = new Size(89, 30);
        btnDecline.TabIndex = 3;
        btnDecline.Text = "Odustani";
        // 
        // TermsDialog
        // 
        AcceptButton = btnAccept;
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnDecline;
        ClientSize = new Size(560, 518);
        Controls.Add(txtTerms);
        Controls.Add(chkAccept);
        Controls.Add(chkUpdates);
        Controls.Add(btnAccept);
        Controls.Add(btnDecline);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "TermsDialog";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Uslovi korištenja i sigurnost lasera";
        ResumeLayout(false);
        PerformLayout();
    }
}
