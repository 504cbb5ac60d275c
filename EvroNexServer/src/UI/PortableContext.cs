/*
 * Runs the portable client as a tray-only application with no main window, just a
 * notification-area icon. Its menu shows the listening port and fingerprint, the live connection
 * count, and commands to drop all connections, open the log folder or exit. The host and UI bridge
 * are handed in and released here on exit. ActiveCountChanged drives the menu text, the tooltip
 * and the swap between the plain and red-dot icons, and ExitThreadCore tears everything down once
 * Kapat calls ExitThread.
 */
using System.Diagnostics;
using EvroNex.Core;
using EvroNex.Core.Security;
using EvroNex.Core.UI;
using EvroNex.Server.Net;

namespace EvroNex.Server.UI;

internal sealed class PortableContext : ApplicationContext
{
    private readonly ServerHost _host;
    private readonly UiBridge _ui;
    private readonly NotifyIcon _tray;
    private readonly Icon _idleIcon;
    private readonly Icon _activeIcon;   // aynı ikon + üzerinde KIRMIZI NOKTA = "biri bağlı" uyarısı
    private readonly ToolStripMenuItem _activeItem;

    public PortableContext(ServerHost host, UiBridge ui, string logDir)
    {
        _host = host;
        _ui = ui;
        _idleIcon = LoadAppIcon();
        // Red dot overlay: an active connection is noticed without opening the menu.
        _activeIcon = MakeActiveIcon(_idleIcon);

        var menu = new ContextMenuStrip { Font = XTheme.Font(9.5f) };
        menu.ShowImageMargin = false;
        // The header and port lines are disabled so they act as information and cannot be clicked.
        var baslik = new ToolStripMenuItem("BelvaVia Client · Portable") { Enabled = false, Font = XTheme.Bold(9.5f) };
        var port = new ToolStripMenuItem($"Port {host.Port} · Parmak izi {Fingerprint.Short(host.Fingerprint)}") { Enabled = false };
        _activeItem = new ToolStripMenuItem("Aktif bağlantı yok") { Enabled = false };
        var kapat = new ToolStripMenuItem("Tüm bağlantıları kes", null, (_, _) => _host.DisconnectAll());
        var gunluk = new ToolStripMenuItem("Günlük klasörünü aç", null, (_, _) =>
        {
            // logDir is quoted so a path containing spaces reaches explorer as one argument, and
            // any failure to launch is ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{logDir}\"") { UseShellExecute = true }); }
            catch { }
        });
        // ExitThread ends the message loop through ExitThreadCore below, where the cleanup
        // happens.
        var cik = new ToolStripMenuItem("Kapat", null, (_, _) => ExitThread());
        menu.Items.AddRange([baslik, port, new ToolStripSeparator(), _activeItem, kapat, gunluk, new ToolStripSeparator(), cik]);

        _tray = new NotifyIcon
        {
            Icon = _idleIcon,
            Text = $"BelvaVia Client · Port {host.Port}",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.ShowBalloonTip(4000, "BelvaVia Client çalışıyor",
            $"Bu bilgisayar yerel ağda port {host.Port} üzerinden bağlantı kabul ediyor. "
            + "Kapatmak için simgeye sağ tıklayın.", ToolTipIcon.Info);

        // A count of 0 restores the idle icon and the port tooltip; any other count shows the
        // red-dot icon and the number of sessions.
        _ui.ActiveCountChanged += n =>
        {
            _activeItem.Text = n == 0 ? "Aktif bağlantı yok" : $"Aktif bağlantı: {n}";
            _tray.Icon = n == 0 ? _idleIcon : _activeIcon;
            _tray.Text = n == 0 ? $"BelvaVia Client · Port {host.Port}" : $"BelvaVia Client · {n} aktif bağlantı";
        };
    }

    private static Icon LoadAppIcon()
    {
        try
        {
            // Uses the running executable's icon. A null path or any extraction failure falls
            // through to a copy of the stock application icon.
            var yol = Environment.ProcessPath;
            if (yol is not null)
            {
                var ico = Icon.ExtractAssociatedIcon(yol);
                if (ico is not null) return ico;
            }
        }
        catch { }
        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>Taban ikonun üzerine sağ altta kırmızı nokta — bağlantı var.</summary>
    private static Icon MakeActiveIcon(Icon baseIcon)
    {
        // Drawn at 32x32: the 15-pixel dark disc at 17,17 reaches the bottom-right corner, and the
        // 11-pixel red disc at 19,19 sits inside it, leaving a 2-pixel ring.
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        {
            XTheme.HighQuality(g);
            g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));
            using var kenar = new SolidBrush(XTheme.Ink950);
            g.FillEllipse(kenar, 17, 17, 15, 15);        // ince siyah kenar (rozet tarzı)
            using var nokta = new SolidBrush(XTheme.Danger);
            g.FillEllipse(nokta, 19, 19, 11, 11);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    protected override void ExitThreadCore()
    {
        // Hidden first so the icon leaves the notification area at once, before the possibly slow
        // shutdown below.
        _tray.Visible = false;
        // Waits at most 5 seconds for the host to dispose. A timeout simply moves on, and any
        // exception from disposal is swallowed so the remaining cleanup and the log line still
        // run.
        try { _host.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); } catch { }
        _ui.Dispose();
        _tray.Dispose();
        RxcLog.Info("Portable Client kapatıldı.");
        base.ExitThreadCore();
    }
}
