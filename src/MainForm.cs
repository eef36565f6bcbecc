/*
 * Hosts a web console in a WebView2 control inside a single-instance WinForms window that hides to
 * the system tray instead of closing. Main uses a named mutex to keep one instance. A second
 * launch broadcasts a registered wake-up message, which the running window's WndProc turns into
 * RestoreFromTray. The form starts a loopback HttpListener on a port from 56780–56799 and sends
 * Twitch login links to the default browser with that port appended. A callback carrying a token
 * or user is marshalled to the UI thread, written into the page's storage, and followed by
 * navigation to remote.html. The fields authPort and currentBaseServer are shared by the
 * constructor, the navigation handlers and this callback path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace StreamDeckNative
{
    public class MainForm : Form
    {
        /// <summary>
        /// Registered by name both in Main and in the constructor, so the second process and the
        /// running window resolve the same message id.
        /// </summary>
        public const string WAKEUP_MSG_NAME = "STREAMDECK_STUDIO_WAKEUP_MSG";
        /// <summary>
        /// Name of the mutex that Main creates and keeps in singleMutex; a second process that
        /// finds it already owned exits after waking the first.
        /// </summary>
        public const string MUTEX_NAME = "StreamDeck_Studio_SingleInstance_Mutex_v1";
        /// <summary>
        /// Posting to this handle sends the wake-up message to every top-level window, so the
        /// second process reaches the first without knowing its window handle.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private static Mutex singleMutex = null;

        // Win32 API for native Dark Title Bar
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        /// <summary>
        /// Attribute 20 is tried first; EnableDarkMode falls back to 19 only when this call returns
        /// a nonzero result.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// ShowWindow command that restores a minimized window to its normal size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private WebView2 webView;
        /// <summary>
        /// Guards ToggleFullScreen: the two saved fields below are written on entering full screen
        /// and read back only while this is true.
        /// </summary>
        private bool isFullScreen = false;
        private FormWindowState previousWindowState;
        private FormBorderStyle previousBorderStyle = FormBorderStyle.Sizable;

        // Local OAuth Callback Listener
        private HttpListener authListener = null;
        private Thread authListenerThread = null;
        /// <summary>
        /// Starting value only; StartLocalAuthServer replaces it with the first free port, and the
        /// value is sent to the server as desktop_port in every login URL.
        /// </summary>
        private int authPort = 56780;
        /// <summary>
        /// Loop condition of the listener thread; MainForm_FormClosed clears it before stopping the
        /// listener, so the exception from the blocked GetContext ends the loop.
        /// </summary>
        private bool isListening = false;
        /// <summary>
        /// Scheme, host and port only. The constructor overwrites it from the start URL, and a
        /// malformed start URL leaves this default. Login URLs, the post-login navigation and the
        /// navigation filter are all built on or compared against it.
        /// </summary>
        private string currentBaseServer = "https://studio-server.example";

        // Tray support
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// FormClosing hides the window instead of closing unless this is set, which only RealExit
        /// does.
        /// </summary>
        private bool isReallyExiting = false;
        /// <summary>
        /// Stays zero if registration fails, in which case WndProc never treats any message as a
        /// wake-up.
        /// </summary>
        private uint wakeUpMsg = 0;

        /// <summary>
        /// StartLocalAuthServer runs before InitializeWebView, so authPort already holds the chosen
        /// port when any login URL is built. InitializeWebView is async void, so the constructor
        /// returns before the WebView is ready and CoreWebView2 may still be null.
        /// </summary>
        public MainForm(string startUrl)
        {
            // Gives the process a fixed taskbar identity; any failure is ignored.
            try { SetCurrentProcessExplicitAppUserModelID("StreamDeck.VirtualStudio"); } catch {}

            this.Text = "Stream Deck Studio - Consola Virtual";
            this.Size = new Size(1280, 820);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimumSize = new Size(800, 560);
            this.BackColor = Color.FromArgb(7, 10, 18);
            this.KeyPreview = true;

            // Registration is by name, so this returns the same id that a later second instance
            // obtains in Main.
            wakeUpMsg = RegisterWindowMessage(WAKEUP_MSG_NAME);

            try
            {
                Uri parsed = new Uri(startUrl);
                currentBaseServer = parsed.GetLeftPart(UriPartial.Authority);
            }
            catch { }

            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                // Prefers an icon.ico next to the executable; otherwise uses the executable's own
                // icon. Any failure leaves the default form icon.
                if (File.Exists(iconPath))
                {
                    this.Icon = new Icon(iconPath);
                }
                else
                {
                    this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch { }

            // Setup system tray
            InitializeTrayIcon();

            // Setup WebView2
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.BackColor = Color.FromArgb(7, 10, 18);
            this.Controls.Add(webView);

            // Hook key events
            this.KeyDown += new KeyEventHandler(MainForm_KeyDown);
            
            // Apply native dark title bar when handle is created
            this.HandleCreated += (s, e) => {
                // The DWM attribute needs a real window handle, so it is applied on HandleCreated
                // instead of in the constructor.
                EnableDarkMode(this.Handle);
            };

            // FormClosing may cancel and hide the window; FormClosed runs only on a real close and
            // releases the listener and tray icon.
            this.FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
            this.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);

            StartLocalAuthServer();
            InitializeWebView(startUrl);
        }

        /// <summary>
        /// Any failure leaves trayIcon null, which the closing and exit code check before use. The
        /// menu offers restore, reload and a real exit; double-clicking the icon also restores.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                trayMenu = new ContextMenuStrip();
                var openItem = new ToolStripMenuItem("🖥️ Abrir Stream Deck", null, (s, e) => RestoreFromTray());
                openItem.Font = new Font(openItem.Font, FontStyle.Bold);
                trayMenu.Items.Add(openItem);
                trayMenu.Items.Add("🔄 Recargar Consola", null, (s, e) => {
                    // Does nothing until InitializeWebView has created the core, because
                    // CoreWebView2 is null before that.
                    if (webView != null && webView.CoreWebView2 != null) webView.CoreWebView2.Reload();
                });
                trayMenu.Items.Add(new ToolStripSeparator());
                trayMenu.Items.Add("❌ Salir de Stream Deck", null, (s, e) => RealExit());

                trayIcon = new NotifyIcon();
                trayIcon.Text = "Stream Deck Studio";
                trayIcon.Icon = this.Icon;
                trayIcon.ContextMenuStrip = trayMenu;
                trayIcon.Visible = true;
                trayIcon.DoubleClick += (s, e) => RestoreFromTray();
            }
            catch { }
        }

        /// <summary>
        /// Reached from the tray menu, a double-click on the tray icon, and the wake-up message.
        /// Show undoes the Hide done in FormClosing. The WinForms state change and the Win32
        /// restore plus SetForegroundWindow are both used to raise the window.
        /// </summary>
        public void RestoreFromTray()
        {
            try
            {
                this.Show();
                if (this.WindowState == FormWindowState.Minimized)
                {
                    this.WindowState = FormWindowState.Normal;
                }
                ShowWindow(this.Handle, SW_RESTORE);
                this.Activate();
                this.BringToFront();
                SetForegroundWindow(this.Handle);
            }
            catch { }
        }

        protected override void WndProc(ref Message m)
        {
            // The message is still passed to base.WndProc after restoring, so default handling is
            // unchanged.
            if (wakeUpMsg != 0 && m.Msg == (int)wakeUpMsg)
            {
                RestoreFromTray();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// If binding fails, the error box shows the port, isListening stays false and no listener
        /// thread starts. Login still opens in the browser, but no callback is received by this
        /// process.
        /// </summary>
        private void StartLocalAuthServer()
        {
            try
            {
                authPort = FindAvailablePort(56780, 56799);
                authListener = new HttpListener();
                authListener.Prefixes.Add($"http://127.0.0.1:{authPort}/");
                authListener.Start();
                isListening = true;

                authListenerThread = new Thread(ListenForAuthCallbacks);
                // A background thread, so the blocked GetContext call does not keep the process
                // alive after Application.Exit.
                authListenerThread.IsBackground = true;
                authListenerThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo abrir el puerto {authPort} para el inicio de sesión con Twitch: {ex.Message}", "Stream Deck Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Probes each port in order by briefly binding a TcpListener on loopback and returns the
        /// first one that binds. If every port from 56780 to 56799 fails, it returns startPort
        /// anyway, and the later HttpListener.Start then reports any failure through
        /// StartLocalAuthServer's error box.
        /// </summary>
        private int FindAvailablePort(int startPort, int endPort)
        {
            for (int port = startPort; port <= endPort; port++)
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch { continue; }
            }
            return startPort;
        }

        /// <summary>
        /// GetContext blocks until a request arrives; each request is handed to the thread pool so
        /// the next accept is not delayed. Any exception, including the one raised when the
        /// listener is stopped at close, ends the loop.
        /// </summary>
        private void ListenForAuthCallbacks()
        {
            while (isListening && authListener != null && authListener.IsListening)
            {
                try
                {
                    var context = authListener.GetContext();
                    ThreadPool.QueueUserWorkItem((ctx) => HandleAuthRequest((HttpListenerContext)ctx), context);
                }
                catch { break; }
            }
        }

        private void HandleAuthRequest(HttpListenerContext context)
        {
            try
            {
                var req = context.Request;
                var res = context.Response;

                string token = req.QueryString["token"] ?? req.QueryString["sso_token"] ?? "";
                string user = req.QueryString["user"] ?? req.QueryString["channel"] ?? "";
                string err = req.QueryString["error"] ?? "";

                string html = "";
                if (!string.IsNullOrEmpty(token) || !string.IsNullOrEmpty(user))
                {
                    // Query values are HTML-encoded before insertion; the page tries to close its
                    // own tab after 2.5 seconds.
                    html = @"<!DOCTYPE html>
<html lang=""es"">
<head>
  <meta charset=""utf-8"">
  <title>Stream Deck Studio - ¡Autorizado!</title>
  <style>
    body { background: #070a12; color: #fff; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; display: flex; align-items: center; justify-content: center; height: 100vh; margin: 0; text-align: center; }
    .card { background: #0e1526; border: 1px solid #9146ff; border-radius: 18px; padding: 45px; box-shadow: 0 12px 45px rgba(145, 71, 255, 0.35); max-width: 440px; }
    h1 { color: #a970ff; margin-bottom: 12px; font-size: 24px; font-weight: 800; }
    p { color: #a1a9be; font-size: 15px; line-height: 1.5; margin: 10px 0; }
    .badge { display: inline-block; background: #9146ff; color: #fff; padding: 8px 18px; border-radius: 20px; font-weight: 800; margin-top: 15px; font-size: 16px; }
    .note { margin-top: 25px; font-size: 13px; color: #6e7992; }
  </style>
</head>
<body>
  <div class=""card"">
    <h1>✅ ¡Sesión de Twitch Iniciada!</h1>
    <p>Has iniciado sesión con éxito en Stream Deck como:</p>
    <div class=""badge"">@" + WebUtility.HtmlEncode(user) + @"</div>
    <p class=""note"">Ya puedes cerrar esta pestaña del navegador. La consola de <strong>Stream Deck</strong> se ha activado automáticamente.</p>
  </div>
  <script>
    setTimeout(function() { try { window.close(); } catch(e) {} }, 2500);
  </script>
</body>
</html>";
                }
                else
                {
                    // Shows the "error" query value, which is empty when absent, as on a bare
                    // request to the listener root.
                    html = @"<!DOCTYPE html>
<html lang=""es"">
<head>
  <meta charset=""utf-8"">
  <title>Stream Deck Studio - Error</title>
  <style>
    body { background: #070a12; color: #fff; font-family: sans-serif; display: flex; align-items: center; justify-content: center; height: 100vh; margin: 0; text-align: center; }
    .card { background: #160d1b; border: 1px solid #ff4466; border-radius: 16px; padding: 40px; max-width: 420px; }
    h1 { color: #ff5577; }
  </style>
</head>
<body>
  <div class=""card"">
    <h1>⚠️ No se pudo completar el inicio</h1>
    <p>" + WebUtility.HtmlEncode(err) + @"</p>
    <p>Vuelve a la aplicación de Stream Deck e inténtalo de nuevo.</p>
  </div>
</body>
</html>";
                }

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(html);
                res.ContentType = "text/html; charset=utf-8";
                // Set from the byte count, not the string length, because accented letters and
                // emoji take several UTF-8 bytes.
                res.ContentLength64 = buffer.Length;
                res.OutputStream.Write(buffer, 0, buffer.Length);
                // Closing the output stream completes the response sent to the browser.
                res.OutputStream.Close();

                if (!string.IsNullOrEmpty(token) || !string.IsNullOrEmpty(user))
                {
                    // The handler runs off the UI thread, so work on the form and WebView is
                    // queued to the UI thread with BeginInvoke, without waiting for it.
                    this.BeginInvoke(new Action(() => {
                        BringAppToFront();
                        OnDesktopAuthSuccess(token, user);
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike RestoreFromTray, this does not call Show, so a window hidden to the tray is not
        /// made visible by this method.
        /// </summary>
        private void BringAppToFront()
        {
            try
            {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    ShowWindow(this.Handle, SW_RESTORE);
                }
                this.Activate();
                this.BringToFront();
                SetForegroundWindow(this.Handle);
            }
            catch { }
        }

        /// <summary>
        /// Prepares a value for a single-quoted JavaScript literal. Backslashes are doubled first
        /// so the backslashes added afterwards are not doubled again; e.g. a'b becomes a\'b.
        /// Callers pass non-null strings because HandleAuthRequest falls back to "".
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Runs on the UI thread via BeginInvoke. It writes the token and user into the current
        /// page's localStorage and sessionStorage, waits for that script, then navigates to
        /// remote.html on currentBaseServer. Nothing happens if the WebView core is not ready yet.
        /// </summary>
        private async void OnDesktopAuthSuccess(string token, string user)
        {
            try
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    // Inject session
                    string script = $"localStorage.setItem('streamer_auth_token', '{EscapeJsString(token)}'); localStorage.setItem('streamer_auth_user', JSON.stringify({{ username: '{EscapeJsString(user)}', role: 'streamer' }})); sessionStorage.setItem('twitch_subathon_session_token_v1', '{EscapeJsString(token)}');";
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                    
                    // Query values are percent-encoded, e.g. token "a b" and user "x" give
                    // "?token=a%20b&channel=x&twitch_auth=success".
                    string url = $"{currentBaseServer}/remote.html?token={Uri.EscapeDataString(token)}&channel={Uri.EscapeDataString(user)}&twitch_auth=success";
                    webView.Source = new Uri(url);
                }
            }
            catch { }
        }

        private static void EnableDarkMode(IntPtr handle)
        {
            try
            {
                if (Environment.OSVersion.Version.Major >= 10)
                {
                    int useImmersiveDarkMode = 1;
                    // A nonzero return means the attribute was rejected, so the call is repeated
                    // with the older attribute id; errors are otherwise ignored.
                    int result = DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkMode, sizeof(int));
                    if (result != 0)
                    {
                        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useImmersiveDarkMode, sizeof(int));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Async void, started from the constructor; after the first await the rest runs later on
        /// the UI thread. The user data folder is LocalApplicationData\StreamDeck\App_Data. Any
        /// failure, including a rethrown COM error, ends in the error box and leaves CoreWebView2
        /// null.
        /// </summary>
        private async void InitializeWebView(string url)
        {
            try
            {
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamDeck\\App_Data");
                CoreWebView2Environment env;
                try {
                    env = await CoreWebView2Environment.CreateAsync(null, appData);
                } catch (System.Runtime.InteropServices.COMException ex) {
                    // Only for this COM error code, a folder suffixed with the process id is used
                    // instead, e.g. App_Data_4321. Any other COM error is rethrown to the outer
                    // catch.
                    if (ex.ErrorCode == -2147024726) {
                        string tempData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamDeck\\App_Data_" + System.Diagnostics.Process.GetCurrentProcess().Id);
                        env = await CoreWebView2Environment.CreateAsync(null, tempData);
                    } else throw;
                }

                await webView.EnsureCoreWebView2Async(env);
                
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // DevTools, the status bar and the default context menu are turned off; zoom is
                // left available.
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // Runs in every document before the page's own scripts. A capture-phase click
                // listener on document sees clicks on the three login selectors before page
                // handlers, cancels them, and posts a JSON string with action TWITCH_LOGIN and the
                // trimmed text of inputGlobalAuthUser.
                string injectionScript = @"
                    window.__IS_STREAM_DECK_DESKTOP__ = true;
                    
                    // Override window.prompt so legacy web code doesn't fail on WebView2
                    window.prompt = function(msg, def) {
                        return def || 'admin';
                    };

                    // Global capturing click listener to intercept ANY Twitch auth button directly
                    document.addEventListener('click', function(e) {
                        try {
                            var el = e.target;
                            if (!el) return;
                            var btn = el.closest ? el.closest('#btnGlobalTwitchOAuth, #btnHeaderLinkTwitch, [data-action=""twitch-oauth""]') : null;
                            if (btn) {
                                e.preventDefault();
                                e.stopPropagation();
                                var user = '';
                                var inp = document.getElementById('inputGlobalAuthUser');
                                if (inp && inp.value) user = inp.value.trim();
                                if (window.chrome && window.chrome.webview) {
                                    window.chrome.webview.postMessage(JSON.stringify({ action: 'TWITCH_LOGIN', user: user }));
                                }
                            }
                        } catch (err) {}
                    }, true);
                ";
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(injectionScript);

                // Receives the string posted by the injected click listener.
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                // Prompt dialogs that still reach the host are accepted with their default text or
                // "admin"; other dialog kinds are left to default handling.
                webView.CoreWebView2.ScriptDialogOpening += (s, args) => {
                    try {
                        if (args.Kind == CoreWebView2ScriptDialogKind.Prompt) {
                            args.ResultText = args.DefaultText ?? "admin";
                            args.Accept();
                        }
                    } catch {}
                };
                // Every popup is suppressed, so the WebView never opens a second window. Login
                // URLs go through StartBrowserOAuth and everything else to the default browser,
                // where non-http(s) targets are dropped.
                webView.CoreWebView2.NewWindowRequested += (s, args) => {
                    try {
                        args.Handled = true;
                        string reqUri = args.Uri;
                        if (string.IsNullOrEmpty(reqUri)) return;
                        
                        if (reqUri.IndexOf("/api/twitch/auth/login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            reqUri.IndexOf("id.twitch.tv/oauth2/authorize", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            StartBrowserOAuth(reqUri);
                        }
                        else
                        {
                            LaunchExternalBrowser(reqUri);
                        }
                    } catch {}
                };
                webView.CoreWebView2.NavigationStarting += WebView_NavigationStarting;

                // The page title is shown with the product name, e.g. "Panel" becomes "Panel -
                // Stream Deck Studio"; an empty title keeps the previous text.
                webView.CoreWebView2.DocumentTitleChanged += (s, e) => {
                    try {
                        string title = webView.CoreWebView2.DocumentTitle;
                        if (!string.IsNullOrEmpty(title))
                        {
                            this.Text = title + " - Stream Deck Studio";
                        }
                    } catch {}
                };

                // Source is set last, after all handlers are attached, so the first navigation
                // already passes through WebView_NavigationStarting.
                webView.Source = new Uri(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error conectando con Stream Deck: {ex.Message}", "Stream Deck Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The user is found by text search, not JSON parsing. It finds the 8-character marker
        /// "user":" and reads up to the next quote: {"action":"TWITCH_LOGIN","user":"abc"} yields
        /// abc. An empty value gives end == start and stays "". JSON.stringify writes no spaces, so
        /// the marker matches the injected script's output.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(msg)) return;

                if (msg.IndexOf("TWITCH_LOGIN", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string user = "";
                    int uIdx = msg.IndexOf("\"user\":\"", StringComparison.OrdinalIgnoreCase);
                    if (uIdx != -1)
                    {
                        int start = uIdx + 8;
                        int end = msg.IndexOf("\"", start);
                        if (end > start)
                        {
                            user = msg.Substring(start, end - start);
                        }
                    }
                    TriggerTwitchLogin(user);
                }
            }
            catch (Exception) { }
        }

        private void TriggerTwitchLogin(string user)
        {
            try
            {
                string redirectUri = Uri.EscapeDataString(currentBaseServer + "/api/twitch/auth/callback");
                string userParam = !string.IsNullOrEmpty(user) ? $"&user={Uri.EscapeDataString(user)}&channel={Uri.EscapeDataString(user)}" : "";
                string loginUrl = $"{currentBaseServer}/api/twitch/auth/login?redirect_uri={redirectUri}{userParam}&desktop_port={authPort}&desktop_auth=1";
                
                LaunchExternalBrowser(loginUrl);
            }
            catch (Exception e)
            {
                MessageBox.Show("No se pudo abrir el navegador para Twitch: " + e.Message, "Stream Deck Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Three rules are checked in order, and the first match cancels the in-app navigation.
        /// Login URLs, matched as substrings anywhere in the URI, go to StartBrowserOAuth. Spotify
        /// account pages go to the browser. Other absolute URLs on a foreign host go to the
        /// browser. Relative or unparsable URIs and the app's own hosts load inside the WebView.
        /// </summary>
        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string uri = e.Uri;
            if (string.IsNullOrEmpty(uri)) return;

            // Intercept Twitch login URLs to open them in default browser
            if (uri.IndexOf("/api/twitch/auth/login", StringComparison.OrdinalIgnoreCase) >= 0 ||
                uri.IndexOf("id.twitch.tv/oauth2/authorize", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                e.Cancel = true;
                StartBrowserOAuth(uri);
                return;
            }

            // Open Spotify and external domains (except our own backend) in default browser
            if (uri.IndexOf("accounts.spotify.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                e.Cancel = true;
                LaunchExternalBrowser(uri);
                return;
            }

            Uri parsed;
            if (Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                string host = parsed.Host.ToLower();
                if (host != "studio-server.example" && host != "localhost" && host != "127.0.0.1" && !string.Equals(parsed.GetLeftPart(UriPartial.Authority), currentBaseServer, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    LaunchExternalBrowser(uri);
                }
            }
        }

        private void StartBrowserOAuth(string loginUrl)
        {
            try
            {
                // Append desktop_port if not already present so backend redirects back to our loopback listener
                if (loginUrl.IndexOf("desktop_port=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    string sep = loginUrl.Contains("?") ? "&" : "?";
                    loginUrl = loginUrl + sep + "desktop_port=" + authPort.ToString() + "&desktop_auth=1";
                }
                LaunchExternalBrowser(loginUrl);
            }
            catch (Exception e)
            {
                MessageBox.Show($"No se pudo abrir el navegador para iniciar sesión con Twitch: {e.Message}", "Stream Deck Studio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only absolute http or https URLs are opened; anything else returns silently. Shell
        /// execution opens the default handler. If it throws, the command shell's start is tried,
        /// with quotes turned into %22 so the URL stays one quoted argument after the empty title
        /// argument.
        /// </summary>
        private static void LaunchExternalBrowser(string url)
        {
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("cmd.exe", "/c start \"\" \"" + url.Replace("\"", "%22") + "\"");
                }
                catch { }
            }
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // F11 toggles full screen, and F5 or Ctrl+R reloads; both are marked handled.
            // KeyPreview, set in the constructor, lets the form see these keys before its child
            // controls.
            if (e.KeyCode == Keys.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Reload();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// The state is set to Normal before Maximized because setting Maximized on an already
        /// maximized window changes nothing, and the borderless bounds would not be recomputed.
        /// </summary>
        private void ToggleFullScreen()
        {
            if (!isFullScreen)
            {
                previousWindowState = this.WindowState;
                previousBorderStyle = this.FormBorderStyle;
                this.FormBorderStyle = FormBorderStyle.None;
                this.WindowState = FormWindowState.Normal;
                this.WindowState = FormWindowState.Maximized;
                isFullScreen = true;
            }
            else
            {
                // Restores the saved border first, then the saved state, reversing the entry
                // order.
                this.FormBorderStyle = previousBorderStyle;
                this.WindowState = previousWindowState;
                isFullScreen = false;
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Any close other than a Windows shutdown or RealExit becomes a hide. The process, the
            // listener and the tray icon keep running, and a two-second balloon tells the user how
            // to reopen the window.
            if (!isReallyExiting && e.CloseReason != CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
                this.Hide();
                try
                {
                    if (trayIcon != null)
                    {
                        trayIcon.ShowBalloonTip(2000, "Stream Deck Studio", "La consola sigue activa en segundo plano. Haz doble clic en este icono para abrirla.", ToolTipIcon.Info);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The flag is set before Application.Exit so the FormClosing raised by Exit is not
        /// cancelled. The tray icon is hidden and disposed first so it does not remain in the tray.
        /// </summary>
        public void RealExit()
        {
            isReallyExiting = true;
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
            }
            catch { }
            Application.Exit();
        }

        /// <summary>
        /// isListening is cleared before Stop so the listener thread leaves its loop when
        /// GetContext throws. The tray icon is disposed here too, covering a shutdown close that
        /// bypasses RealExit.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                isListening = false;
                if (authListener != null && authListener.IsListening)
                {
                    authListener.Stop();
                    authListener.Close();
                }
            }
            catch { }
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
            }
            catch { }
        }

        // Extract the WebView2 DLLs embedded in the executable next to it, so a single .exe is enough
        public static void EnsureEmbeddedDependencies()
        {
            try
            {
                // Each DLL is extracted only when missing, so an existing copy is kept as is. The
                // manifest resource name must equal the bare file name, and a missing resource is
                // skipped. Any exception stops the remaining extractions silently. Main calls this
                // before creating the form.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] requiredDlls = new string[] {
                    "Microsoft.Web.WebView2.Core.dll",
                    "Microsoft.Web.WebView2.WinForms.dll",
                    "WebView2Loader.dll"
                };

                Assembly asm = Assembly.GetExecutingAssembly();

                foreach (string dllName in requiredDlls)
                {
                    string destPath = Path.Combine(baseDir, dllName);
                    if (!File.Exists(destPath))
                    {
                        using (Stream resStream = asm.GetManifestResourceStream(dllName))
                        {
                            if (resStream != null)
                            {
                                using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                                {
                                    resStream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// WinForms and the COM-based WebView2 need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Single instance check using named Mutex
            bool createdNew;
            // Requests initial ownership; createdNew is false when another process already created
            // the mutex.
            singleMutex = new Mutex(true, MUTEX_NAME, out createdNew);
            if (!createdNew)
            {
                // Instance already running, send wakeup message and exit
                try
                {
                    uint msgId = RegisterWindowMessage(WAKEUP_MSG_NAME);
                    // The running instance's WndProc matches this id and calls RestoreFromTray;
                    // this process then exits without showing a window.
                    PostMessage(HWND_BROADCAST, msgId, IntPtr.Zero, IntPtr.Zero);
                }
                catch { }
                return;
            }

            EnsureEmbeddedDependencies();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // URL by default
            string startUrl = "https://studio-server.example/remote.html";
            // Later arguments win: "-l --url X" starts at X, while "--url X -l" starts at
            // localhost. A --url with no following value is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if ((args[i] == "--url" || args[i] == "-u") && (i + 1 < args.Length))
                {
                    startUrl = args[i + 1];
                }
                else if (args[i] == "--local" || args[i] == "-l")
                {
                    startUrl = "http://localhost:5600/remote.html";
                }
            }

            // Load from streamdeck_config.json if exists
            string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "streamdeck_config.json");
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    Match server = Regex.Match(json, "\"serverUrl\"\\s*:\\s*\"");
                    if (server.Success)
                    {
                        int start = server.Index + server.Length;
                        int end = json.IndexOf("\"", start);
                        if (end > start)
                        {
                            string srv = json.Substring(start, end - start).TrimEnd('/');
                            startUrl = srv + "/remote.html";
                        }
                    }
                }
                catch { }
            }

            MainForm mainForm = new MainForm(startUrl);
            // Blocks until Application.Exit, which only RealExit calls; closing the window
            // otherwise just hides it.
            Application.Run(mainForm);
        }
    }
}
