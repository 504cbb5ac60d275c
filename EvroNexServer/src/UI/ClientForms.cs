/*
 * Builds the two dialogs the client shows to the local user: a consent prompt for an incoming
 * viewer session and a first-run password setup. The consent form lays out its controls top to
 * bottom from the session request and starts a one-second countdown once it is shown. It reports a
 * single yes/no through Completed, whether the user clicks a button, presses Esc, closes the
 * window or lets the time run out. The password dialog closes with OK only after both entries
 * match and the validator returns no message, and Password then holds the accepted text.
 */
using EvroNex.Core.Protocol;
using EvroNex.Core.Security;
using EvroNex.Core.UI;
using static EvroNex.Core.UI.XForms;

namespace EvroNex.Server.UI;

/// <summary>
/// When a remote viewer requests connection, a dialog is presented in the user's hand: "I allow / I deny".
/// If no response is received within the time limit selected by the viewer (5–300 seconds), it is treated as a rejection.
/// </summary>
internal sealed class ConsentForm : Form
{
    /// <summary>
    /// Ticks every 1000 ms on the UI thread, and each tick takes one second off _remaining.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Label _countdown;
    private readonly XProgress _bar;
    /// <summary>
    /// Seconds left before the request is declined; it is also the progress bar's value.
    /// </summary>
    private int _remaining;
    /// <summary>
    /// Set by whichever of Finish or OnFormClosing runs first, so Completed is raised at most once
    /// per dialog.
    /// </summary>
    private bool _done;

    /// <summary>Dialog sonuçlandığında: true = izin verildi.</summary>
    public event Action<bool>? Completed;

    public ConsentForm(SessionInitMsg init)
    {
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };

        SuspendLayout();
        this.ApplyFormDefaults();
        Text = "BelvaVia · Bağlantı isteği";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;

        // Viewer's time limit; at least 5 seconds, at most 5 minutes.
        _remaining = Math.Clamp(init.ConsentTimeoutSec, 5, 300);

        // Any level other than Control or FileTransfer falls back to the screen-viewing wording.
        var what = init.Access switch
        {
            AccessLevel.Control => "ekranınızı görüntülemek ve kontrol etmek",
            AccessLevel.FileTransfer => "dosyalarınıza erişmek",
            _ => "ekranınızı görüntülemek",
        };

        var header = new XHeader
        {
            Title = "Bağlantı isteği",
            Subtitle = init.ViaRelay ? "Başka ağdan · XDesk" : "Yerel ağdan · BelvaVia",
            Height = 70,
        };

        var body = new List<Control>();
        // Running vertical position: the first body control starts 22 pixels below the 70-pixel
        // header, and each optional block pushes everything after it further down.
        int y = 92;

        // Over the relay: show whether the license owner was verified.
        if (init.ViaRelay)
        {
            // A null or empty VerifiedOrg counts as unverified and gives the error-style notice
            // that tells the user not to allow the connection.
            var dogrulandi = !string.IsNullOrEmpty(init.VerifiedOrg);
            body.Add(new XNotice
            {
                Tur = dogrulandi ? XNoticeTur.Basari : XNoticeTur.Hata,
                Baslik = dogrulandi ? init.VerifiedOrg! : "Lisans sahibi doğrulanamadı",
                BaslikBoyu = dogrulandi ? 12f : 10.5f,
                Metin = dogrulandi ? "Doğrulanmış BelvaVia lisansı sahibi" : "Bu bağlantıya izin vermeyin.",
                Location = new Point(24, y),
                Size = new Size(472, 70),
            });
            // The 70-pixel notice plus a 16-pixel gap.
            y += 86;
        }

        var fromLabel = Label("Bağlanan bilgisayar", 8.75f, false, XTheme.Subtle);
        fromLabel.Location = new Point(24, y);
        // UseMnemonic is off so an ampersand in the viewer-supplied name or address is shown as
        // typed rather than becoming an access-key underline, and AutoEllipsis trims a long value
        // to one line.
        var who = new Label
        {
            Text = $"{init.ViewerName}  ·  {init.ViewerAddress}",
            Font = XTheme.Semibold(10.5f),
            ForeColor = XTheme.Text,
            Location = new Point(24, y + 20),
            Size = new Size(472, 24),
            AutoEllipsis = true,
            UseMnemonic = false,
        };
        var question = new Label
        {
            Text = $"Bu bilgisayara bağlanıp {what} istiyor. İzin veriyor musunuz?",
            Font = XTheme.Font(10f),
            ForeColor = XTheme.Gray800,
            Location = new Point(24, y + 52),
            Size = new Size(472, 44),
            UseMnemonic = false,
        };
        body.AddRange([fromLabel, who, question]);
        // Covers the caption, the name line and the two-line question.
        y += 100;

        if (init.ViaRelay)
        {
            body.Add(new Label
            {
                Text = "Bilgisayar adını bağlanan kişi kendisi yazar. Kurumu tanımıyorsanız "
                     + "ya da biri sizi arayıp kod istediyse izin vermeyin.",
                Font = XTheme.Font(8.75f),
                ForeColor = XTheme.Muted,
                Location = new Point(24, y),
                Size = new Size(472, 36),
                UseMnemonic = false,
            });
            y += 46;
        }

        // Height is the final y plus room for the bar, the countdown and the buttons. A local
        // request ends at y = 192 and gives 520 x 288, while a relayed one ends at 324 and gives
        // 520 x 420.
        ClientSize = new Size(520, y + 96);

        // Maximum and the starting Value both equal the clamped timeout, so the bar empties by one
        // step per tick.
        _bar = new XProgress
        {
            Location = new Point(24, y),
            Size = new Size(472, 6),
            Maximum = _remaining,
            Value = _remaining,
        };
        _countdown = new Label
        {
            AutoSize = true,
            Font = XTheme.Font(8.75f),
            ForeColor = XTheme.Subtle,
            Location = new Point(22, y + 14),
        };

        var allow = XButton.Create("İzin ver", XButtonKind.Primary, 130);
        allow.Location = new Point(366, y + 46);
        allow.Click += (_, _) => Finish(true);
        var decline = XButton.Create("Reddet", XButtonKind.Ghost, 110);
        decline.Location = new Point(246, y + 46);
        decline.Click += (_, _) => Finish(false);

        // Spreads the optional body controls first, so the relay notice and warning appear only
        // when they were added above. Reddet comes before İzin ver in the tab order, so focus that
        // reaches the buttons lands on the rejection first.
        Controls.AddRange([.. body, _bar, _countdown, decline, allow, header]);
        AcceptButton = null;       // "Accept" is not an Enter-first, must be a conscious action
        CancelButton = decline;    // Esc = rejection (safer)

        // Fills in the countdown text before the first paint; the timer itself starts only in
        // OnShown, so time spent before the dialog appears is not counted.
        UpdateCountdown();
        _timer.Tick += (_, _) =>
        {
            // With a 30-second limit, the 30th tick brings _remaining to 0 and declines; every
            // earlier tick only refreshes the text and the bar.
            _remaining--;
            if (_remaining <= 0) Finish(false);
            else UpdateCountdown();
        };
        ResumeLayout(performLayout: false);
    }

    private void UpdateCountdown()
    {
        _countdown.Text = $"{_remaining} saniye içinde yanıt verilmezse bağlantı reddedilecek.";
        // Clamped so the value never leaves the bar's 0..Maximum range.
        _bar.Value = Math.Clamp(_remaining, 0, _bar.Maximum);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Starting here rather than in the constructor means the countdown runs only while the
        // dialog is on screen.
        _timer.Start();
        Activate(); //bring to foreground
    }

    /// <summary>
    /// Public, so code holding the form can also settle it. The _done check turns repeated calls
    /// into no-ops, and because the flag is set before Close, the closing override does not raise
    /// Completed a second time.
    /// </summary>
    public void Finish(bool allowed)
    {
        if (_done) return;
        _done = true;
        _timer.Stop();
        Completed?.Invoke(allowed);
        Close();
    }

    /// <summary>
    /// Handles every close that did not go through Finish, such as the title-bar button or Alt+F4,
    /// and reports it as a rejection.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_done)
        {
            _done = true;
            _timer.Stop();
            Completed?.Invoke(false);
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is created by this form and is not placed in any container, so it is released
        // here on managed disposal.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>First run: asks for the access password.</summary>
internal sealed class PasswordSetupDialog : Form
{
    private readonly XInput _pw1;
    private readonly XInput _pw2;
    private readonly Label _error;

    /// <summary>
    /// Meant to be read after ShowDialog returns OK; before that it simply returns whatever is in
    /// the first box.
    /// </summary>
    public string Password => _pw1.Text;

    public PasswordSetupDialog()
    {
        // Both boxes mask their input; the second one exists only for the match check in Submit.
        _pw1 = TextBox(380, password: true);
        _pw2 = TextBox(380, password: true);

        SuspendLayout();
        this.ApplyFormDefaults();
        Text = "BelvaVia Client · Şifre belirleyin";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 364);

        var header = new XHeader
        {
            Title = "Bağlantı şifresi",
            Subtitle = "BelvaVia Client · kurmadan çalıştırma",
            Height = 70,
        };

        var info = Label("Viewer'dan bu bilgisayara bağlanırken bu şifre sorulacak.\n"
             + "En az 10 karakter; en az iki tür içermeli (harf, rakam, sembol).",
            9f, color: XTheme.Gray600);
        info.Location = new Point(28, 88);
        var l1 = FieldLabel("Şifre");
        l1.Location = new Point(28, 134);
        _pw1.Location = new Point(30, 156);
        var l2 = FieldLabel("Şifre (tekrar)");
        l2.Location = new Point(28, 206);
        _pw2.Location = new Point(30, 228);

        // Starts empty and shows the first failure found by Submit, and each later attempt
        // overwrites it.
        _error = Label("", 9f, color: XTheme.Danger);
        _error.Location = new Point(28, 274);

        var ok = XButton.Create("Başlat", XButtonKind.Primary, 120);
        ok.Location = new Point(290, 310);
        ok.Click += (_, _) => Submit();
        var cancel = XButton.Create("Vazgeç", XButtonKind.Ghost, 100);
        cancel.Location = new Point(180, 310);
        // The button's DialogResult closes the dialog as Cancel with no handler, while ok has
        // none, so Enter and clicks on it always go through Submit's checks.
        cancel.DialogResult = DialogResult.Cancel;

        Controls.AddRange([info, l1, _pw1, l2, _pw2, _error, ok, cancel, header]);
        AcceptButton = ok;
        CancelButton = cancel;
        ResumeLayout(performLayout: false);
    }

    private void Submit()
    {
        // The match check runs first, so a mismatch is reported even when the password would also
        // fail validation.
        if (_pw1.Text != _pw2.Text) { _error.Text = "Şifreler eşleşmiyor."; return; }
        // Validate returns null for an acceptable password and otherwise returns the message to
        // display.
        var hata = PasswordHasher.Validate(_pw1.Text);
        if (hata is not null) { _error.Text = hata; return; }
        DialogResult = DialogResult.OK;
        Close();
    }
}
