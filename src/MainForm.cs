/*
 * Hosts the dashboard in a WebView2 control and keeps the app alive in the tray. InitWebAsync
 * shows a local splash page and starts PollGuardianAsync, which checks the status endpoint until
 * it answers and then navigates to the dashboard. The _live flag stops polling once the dashboard
 * is requested, and a failed navigation while live clears it and restarts polling. If WebView2
 * cannot start, a clickable label replaces it and retries.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObdeRa.UI;

/// <summary>
/// The ObdeRa protection agent's window: the live dashboard, rendered in
/// WebView2 against the guardian on 127.0.0.1:7734, plus a tray entry so
/// protection runs with the window closed and restores on demand.
/// Closing to tray — the agent outlives the window (that's the point).
/// </summary>
public sealed class MainForm : Form
{
    private readonly WebView2 _web = new();
    private readonly NotifyIcon _tray = new();
    private const string Url = "http://127.0.0.1:7734/";
    private bool _live;
    private const string Splash =
        "<!doctype html><html><head><meta charset=utf-8><style>" +
        "html,body{margin:0;height:100%;background:#000;color:#fff;font:16px -apple-system,'Segoe UI',system-ui,sans-serif;" +
        "display:flex;align-items:center;justify-content:center;flex-direction:column;gap:16px}" +
        ".m{font-size:28px;font-weight:700}.m b{color:#F4A991}.s{color:#9aa7c2;font-size:14px}" +
        ".d{width:10px;height:10px;border-radius:50%;background:#37E0A6;animation:p 1.1s infinite}" +
        "@keyframes p{0%,100%{opacity:.25}50%{opacity:1}}</style></head><body>" +
        "<div class=m><b>Rank</b>Shield</div><div class=d></div>" +
        "<div class=s>Starting the protection engine…</div></body></html>";
    private Label _fallback;
    private readonly ClipboardGuard _clipboard = new();

    public MainForm()
    {
        Text = "ObdeRa";
        BackColor = Color.Black;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size(460, 900);   // phone dimensions feel
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(420, 640);

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);

        // Not awaited: the constructor returns while the browser environment starts, and failures
        // are handled inside InitWebAsync.
        _ = InitWebAsync();

        SetupTray();
        // Clipboard guard: clipper + pasted-secret detection (flags-only, local).
        try { _clipboard.Start(); } catch { }

        // X closes to tray — protection keeps running.
        FormClosing += (s, e) =>
        {
            // Only a user close becomes a hide; other reasons, including Application.Exit from the
            // tray's Quit item, let the form close and release the clipboard listener.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else _clipboard.Dispose();
        };
    }

    private async Task InitWebAsync()
    {
        try
        {
            // Browser profile data goes in a per-user folder, created first so the environment has
            // a writable location.
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObdeRa", "WebView2");
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // Any exception from creating the folder or the environment swaps in the retry label;
            // the settings below are skipped because CoreWebView2 is not available.
            ShowInitFallback(ex);
            return;
        }
        _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
        _web.CoreWebView2.NavigationCompleted += (s, e) =>
        {
            // The dashboard failed to load (guardian went away), so fall back to
            // the splash so we never leave an error page on screen.
            if (!e.IsSuccess && _live)
            {
                _live = false;
                try { _web.CoreWebView2.NavigateToString(Splash); } catch { }
                _ = PollGuardianAsync();
            }
        };
        _web.CoreWebView2.NavigateToString(Splash);
        _ = PollGuardianAsync();
    }

    private static readonly HttpClient Health = new() { Timeout = TimeSpan.FromSeconds(2) };

    private async Task PollGuardianAsync()
    {
        // Each round has a 2-second timeout plus a 700 ms pause, so an unreachable endpoint costs
        // at most about 2.7 s per round.
        while (!IsDisposed && !_live)
        {
            var up = false;
            try
            {
                using var r = await Health.GetAsync(Url + "api/status");
                up = r.IsSuccessStatusCode;
            }
            catch { }
            if (up && !IsDisposed && !_web.IsDisposed)
            {
                // Set before navigating so no second loop starts, and so a failed dashboard load
                // is caught by the NavigationCompleted handler.
                _live = true;
                // Navigation is queued on the form's thread; if the form can no longer take
                // invokes, the exception is dropped.
                try { BeginInvoke(new Action(() => { if (!_web.IsDisposed) _web.CoreWebView2.Navigate(Url); })); }
                catch { }
                return;
            }
            try { await Task.Delay(700); } catch { }
        }
    }

    private void ShowInitFallback(Exception ex)
    {
        try { Controls.Remove(_web); } catch { }
        _fallback = new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11f),
            Cursor = Cursors.Hand,
            Text = "ObdeRa\n\nThe display couldn't start on this device.\n\nClick here to retry.",
            Padding = new Padding(28),
        };
        _fallback.Click += async (s, e) =>
        {
            // The browser control is put back before retrying so a successful start has something
            // to render into; a repeat failure shows a fresh label.
            try { Controls.Remove(_fallback); _fallback = null; Controls.Add(_web); } catch { }
            await InitWebAsync();
        };
        Controls.Add(_fallback);
    }

    private void SetupTray()
    {
        _tray.Text = "ObdeRa";
        try { _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { _tray.Icon = SystemIcons.Shield; }
        _tray.Visible = true;
        _tray.DoubleClick += (s, e) => ShowWindow();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open ObdeRa", null, (s, e) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        // Quit ends the app through Application.Exit; the window's own close button only hides it.
        menu.Items.Add("Quit", null, (s, e) =>
        {
            _tray.Visible = false;
            Application.Exit();
        });
        _tray.ContextMenuStrip = menu;
    }

    private void ShowWindow()
    {
        // Show alone leaves a minimized window minimized, so the state is reset and the window is
        // brought to the front.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
}
