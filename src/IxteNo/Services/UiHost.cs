using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxteNo.Services;

/// <summary>
/// The visible face of the app: an icon in the notification area, plus a window with the panel
/// hosted in WebView2. The server keeps running after the window closes, so the notification-area
/// icon is the way to get to it again. If WebView2 fails to start, the app is opened in the browser.
/// </summary>
public static class UiHost
{
    private static Form? _form;
    private static NotifyIcon? _icon;
    private static SynchronizationContext? _ui;
    private static int _port;

    /// <param name="onExit">cleanup (stop the PBX cleanly) before the process goes away</param>
    public static void Start(int port, bool showWindow, Action onExit)
    {
        // The UI runs on its own STA thread with its own message loop, so the caller's thread
        // stays free for the server.
        _port = port;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir IxteNo", null, (_, _) => Show());
            menu.Items.Add(new ToolStripSeparator());
            _icon = new NotifyIcon
            {
                Icon = AppIcon(),
                Text = "IxteNo",
                Visible = true,
                ContextMenuStrip = menu,
            };
            menu.Items.Add("Sair", null, (_, _) =>
            {
                // The icon is hidden before disposal so it does not linger in the notification
                // area after exit.
                _icon.Visible = false;
                _icon.Dispose();
                onExit();
                // Only the UI thread's loop ends here; onExit is what stops the server.
                Application.ExitThread();
            });
            _icon.DoubleClick += (_, _) => Show();
            // Start returns only after the icon and menu exist, so Show can post to _ui right
            // away.
            ready.Set();

            if (showWindow) _ui.Post(_ => OpenWindow(), null);
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA); // WebView2 needs STA
        // A background thread does not keep the process alive once the main thread ends.
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
    }

    /// <summary>Brings the window up, or recreates it if it was closed.</summary>
    public static void Show() => _ui?.Post(_ => OpenWindow(), null);

    /// <summary>App icon taken from the exe; generic icon as last resort.</summary>
    private static Icon AppIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }

    /// <summary>
    /// System folder-picker for the external backup destination. Runs on the UI thread (the dialog
    /// is a WinForms one) and blocks until the pick is made. Returns null when cancelled.
    /// </summary>
    public static string? PickFolder(string? initial)
    {
        string? result = null;
        void Pick()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description        = "Escolha a pasta da cópia de segurança externa",
                UseDescriptionForTitle = true,
                ShowNewFolderButton    = true,
            };
            if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                dialog.InitialDirectory = initial;
            if (dialog.ShowDialog(_form is { IsDisposed: false } ? _form : null) == DialogResult.OK)
                result = dialog.SelectedPath;
        }
        // Before Start, there is no UI context and the dialog runs on the calling thread;
        // afterwards Send blocks until the dialog closes on the UI thread.
        if (_ui is null) Pick(); else _ui.Send(_ => Pick(), null);
        return result;
    }

    private static void OpenWindow()
    {
        // Only one window at a time: a live one is restored from minimized and activated instead
        // of making a second.
        if (_form is { IsDisposed: false } existing)
        {
            if (existing.WindowState == FormWindowState.Minimized) existing.WindowState = FormWindowState.Normal;
            existing.Activate();
            return;
        }

        var url = $"http://127.0.0.1:{_port}/";
        var wv = new WebView2 { Dock = DockStyle.Fill };
        var form = new Form
        {
            Text = "IxteNo",
            Width = 1180,
            Height = 800,
            StartPosition = FormStartPosition.CenterScreen,
            WindowState = FormWindowState.Maximized,
            Icon = AppIcon(),
        };
        form.Controls.Add(wv);
        // Clearing _form on close lets the next Show build a fresh window and WebView2.
        form.FormClosed += (_, _) => { _form = null; wv.Dispose(); };
        _form = form;
        form.Show();
        form.Activate();
        // Fire-and-forget: the window is shown first and the browser core starts in the
        // background; failures are handled inside InitAsync.
        _ = InitAsync(form, wv, url, 0);
    }

    private static void LogFailure(int attempt, Exception ex)
    {
        string runtime;
        try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception e) { runtime = "não encontrado (" + e.Message + ")"; }
        try
        {
            File.AppendAllText(Path.Combine(AppPaths.Logs, "webview2.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} runtime WebView2: {runtime} | {ex.GetType().Name}: {ex.Message}\n");
        }
        catch { }
    }

    private static async Task InitAsync(Form form, WebView2 wv, string url, int attempt)
    {
        try
        {
            // A fixed data folder under LocalApplicationData keeps the WebView2 profile apart from
            // the install folder.
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxteNo", "webview2");
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await wv.EnsureCoreWebView2Async(env);

            // Clears the disk cache and cache storage so pages from an older release are not
            // served again. Best-effort — never blocks the window.
            try { await wv.CoreWebView2.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.DiskCache         |
                    CoreWebView2BrowsingDataKinds.CacheStorage); }
            catch { /* older runtimes: fall back to plain UI cache-busting */ }
            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // target="_blank" and window.open open a real window — in a WebView that mostly means nothing
            // at all. Send links out to the default browser instead.
            wv.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking it handled stops WebView2 from opening its own window; launch failures
                // are ignored.
                e.Handled = true;
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
            };
            wv.CoreWebView2.DocumentTitleChanged += (_, _) =>
            {
                if (!form.IsDisposed)
                    form.Text = string.IsNullOrWhiteSpace(wv.CoreWebView2.DocumentTitle) ? "IxteNo" : wv.CoreWebView2.DocumentTitle;
            };
            int tries = 0;
            wv.NavigationCompleted += async (_, e) =>
            {
                if (e.IsSuccess) return;
                // Failed loads retry once per second, at most 15 times, to ride out the local
                // server still starting; a closed window stops the retries.
                if (++tries > 15 || form.IsDisposed) return; // ~15s of retries until the listener is up
                await Task.Delay(1000);
                if (!form.IsDisposed) wv.CoreWebView2.Navigate(url);
            };
            wv.CoreWebView2.Navigate(url);
            Diagnostics.WindowMode = "webview2";
        }
        catch (Exception ex)
        {
            // Any startup failure closes the empty window and falls back to the browser, so the
            // panel stays reachable.
            LogFailure(attempt, ex);
            if (!form.IsDisposed) form.Close();
            Startup.OpenAppWindow(_port); // no WebView2 runtime here: at least the app comes to the browser
        }
    }
}
