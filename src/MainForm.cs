/*
 * Hosts a borderless window whose client area is a WebView2 page served from embedded resources.
 * The page sends JSON command messages. OnMessage routes them through Dispatch to Api, Updater,
 * GameRunner and Settings, and each reply carries the request id; unrequested events go back
 * through Push. WndProc rebuilds the window chrome by hand: it removes the non-client frame, turns
 * the outer band into resize grips, and switches the system caption on for minimize and off again
 * after a restore. A tray icon and a ten-minute timer keep BackgroundUpdate running while the
 * window is hidden, and that path can download a game update and start SelfUpdate. The fields
 * _bgRun, _bgPending and _lastCheck link background checks, play checks and game exit, and
 * _webReady stays false until InitWeb has set up the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObtaFen
{
    // Главное окно без рамки: интерфейс в WebView2 из ресурсов (https://app.teldalio/),
    // команды приходят из страницы сообщениями, события уходят в неё через Push.
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Shared with GameRunner; its Busy flag gates play, folder change, uninstall, self-update
        /// and background work.
        /// </summary>
        private readonly Updater _upd;
        private readonly GameRunner _game;
        private bool _quitting;
        private bool _startHidden;
        /// <summary>
        /// Data of the last successful Check. Logout reads its key and nick, and BackgroundUpdate
        /// reads its tester flag. It stays null until some check succeeds.
        /// </summary>
        private Dictionary<string, object> _lastCheck;
        private CoreWebView2Environment _env;
        /// <summary>
        /// Set only after InitWeb has configured the browser and set its Source; until then resize
        /// and restore code leave the browser's visibility alone.
        /// </summary>
        private bool _webReady;
        /// <summary>
        /// Starts as the enum default Normal, so the first winState event goes out only when the
        /// window state first differs from Normal.
        /// </summary>
        private FormWindowState _lastState;
        /// <summary>
        /// Set when a background run was skipped because the updater or the game was busy; the
        /// game-exit handler then retries 4 s after the game ends.
        /// </summary>
        private bool _bgPending;
        /// <summary>
        /// Guards against overlapping BackgroundUpdate runs from the timer, ShowFromTray and game
        /// exit.
        /// </summary>
        private bool _bgRun;

        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(10, 15, 18) };
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly Settings _st = Settings.Load();
        /// <summary>
        /// A Windows Forms timer, so Tick and the BackgroundUpdate it starts run on the UI thread.
        /// </summary>
        private readonly Timer _bg = new Timer();
        /// <summary>
        /// Hides the browser control 450 ms after a minimize, and only if the window is still
        /// minimized by then.
        /// </summary>
        private readonly Timer _hideWeb = new Timer { Interval = 450 };
        /// <summary>
        /// Removes the system caption again 600 ms after a resize that left the window not
        /// minimized.
        /// </summary>
        private readonly Timer _capOff = new Timer { Interval = 600 };
        /// <summary>
        /// MinValue makes the first ShowFromTray always start a background check.
        /// </summary>
        private DateTime _bgLast = DateTime.MinValue;

        public MainForm(bool startHidden)
        {
            _startHidden = startHidden;
            Text = "ObtaFen";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(10, 15, 18);
            FormBorderStyle = FormBorderStyle.None;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The padding insets the docked browser by the grip width, so the outer band belongs
            // to the form itself. WndProc turns that band into resize edges and OnPaint draws the
            // border there.
            Padding = new Padding(GripPx);
            MinimumSize = new Size(980, 620);
            Size = new Size(1180, 740);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_web);

            // Download progress from the updater goes straight to the page as progress events;
            // Push moves the call to the UI thread if needed.
            _upd = new Updater(_st)
            {
                OnProgress = p => Push("progress", p)
            };
            _game = new GameRunner(_st, _upd)
            {
                OnRunningChanged = r => Push("game", new { running = r }),
                OnLang = l => Push("lang", new { lang = l }),
                OnExited = (min, crashed) =>
                {
                    // A clean exit stamps LastRateAsk and tells the page to ask for a rating; a
                    // crash does not.
                    bool ask = !crashed;
                    if (ask)
                    {
                        _st.LastRateAsk = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _st.Save();
                    }
                    Push("gameExited", new { minutes = min, crashed = crashed, askRating = ask });
                    // A background update that was deferred while playing is retried 4 s after
                    // exit. BeginInvoke runs the async lambda on the UI thread, just like the
                    // timer path.
                    if (_bgPending)
                    {
                        BeginInvoke(new Action(async () =>
                        {
                            await Task.Delay(4000);
                            await BackgroundUpdate();
                        }));
                    }
                    if (crashed || ask)
                    {
                        Invoke(new Action(ShowFromTray));
                    }
                }
            };

            _tray.Icon = Icon;
            _tray.Text = "ObtaFen";
            _tray.Visible = true;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Открыть", null, (s, e) => ShowFromTray());
            // Shows the window first. A null result or running is not pushed; any other string,
            // such as update, busy or error, goes to the page as playResult.
            menu.Items.Add("Играть", null, async (s, e) =>
            {
                ShowFromTray();
                string res;
                try
                {
                    res = await PlayChecked();
                }
                catch (Exception ex)
                {
                    Log.Write("Играть из трея: " + ex.Message);
                    // Exceptions from the pre-launch check or the start become the result error,
                    // so the page still gets a playResult.
                    res = "error";
                }
                if (res != null && res != "running")
                {
                    Log.Write("Играть из трея: " + res);
                    Push("playResult", res);
                }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выход", null, (s, e) => Quit());
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (s, e) => ShowFromTray();

            // Config.BackgroundCheckMin minutes between background checks.
            _bg.Interval = Config.BackgroundCheckMin * 60 * 1000;
            // An async void handler; BackgroundUpdate catches its own exceptions, so none escape
            // to the message loop.
            _bg.Tick += async (s, e) => await BackgroundUpdate();
            _bg.Start();

            _hideWeb.Tick += (s, e) =>
            {
                _hideWeb.Stop();
                // Re-checked at tick time: if the window was restored within 450 ms, the browser
                // stays visible.
                if (WindowState == FormWindowState.Minimized && _webReady)
                {
                    _web.Visible = false;
                }
            };
            _capOff.Tick += (s, e) =>
            {
                _capOff.Stop();
                // Skipped if the window was minimized again before the timer fired, so the caption
                // Caption(true) set for minimize stays on.
                if (WindowState != FormWindowState.Minimized && IsHandleCreated)
                {
                    Caption(false);
                }
            };

            // InitWeb runs on Load, once the window handle exists, and is not awaited by anyone
            // else.
            Load += async (s, e) => await InitWeb();

            // A hidden start leaves the window minimized and off the taskbar, reachable only from
            // the tray until ShowFromTray.
            if (startHidden)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
        }

        // ширина невидимого края для растягивания, по DPI; ×3 — углы
        private int GripPx
        {
            // Five pixels at 96 DPI, scaled and rounded, with a floor of 4. At 144 DPI 5*1.5=7.5
            // rounds to 8; at 120 DPI 6.25 gives 6.
            get { return Math.Max(4, (int)Math.Round(5 * DeviceDpi / 96.0)); }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x000B0000;       // WS_SYSMENU | WS_MINIMIZEBOX | WS_MAXIMIZEBOX — системные команды окна без рамки
                return cp;
            }
        }

        /// <summary>
        /// Standard Win32 message, system-command, style, hit-test and SetWindowPos codes used by
        /// WndProc, Caption and WinCmd.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_RESTORE  = 0xF120;
        private const int GWL_STYLE = -16;
        private const int WS_CAPTION = 0x00C00000;
        private const int HTCLIENT      = 1;
        private const int HTCAPTION     = 2;
        private const int HTLEFT        = 10;
        private const int HTRIGHT       = 11;
        private const int HTTOP         = 12;
        private const int HTTOPLEFT     = 13;
        private const int HTTOPRIGHT    = 14;
        private const int HTBOTTOM      = 15;
        private const int HTBOTTOMLEFT  = 16;
        private const int HTBOTTOMRIGHT = 17;
        private const uint SWP_NOSIZE       = 0x0001;
        private const uint SWP_NOMOVE       = 0x0002;
        private const uint SWP_NOZORDER     = 0x0004;
        private const uint SWP_NOACTIVATE   = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int value);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Any failure of the call is swallowed, and the window works without it; the return
            // value is ignored.
            try
            {
                int on = 1;
                DwmSetWindowAttribute(Handle, 20, ref on, 4);  // DWMWA_USE_IMMERSIVE_DARK_MODE
            }
            catch
            {
            }
        }

        // включает или снимает системный заголовок окна
        private void Caption(bool on)
        {
            // Returns early when the WS_CAPTION bits already match the wanted state. Otherwise it
            // flips them, and SetWindowPos with SWP_FRAMECHANGED makes Windows recompute the frame
            // without moving, resizing, reordering or activating the window.
            int style = GetWindowLong(Handle, GWL_STYLE);
            if (((style & WS_CAPTION) == WS_CAPTION) == on)
            {
                return;
            }
            SetWindowLong(Handle, GWL_STYLE, on ? style | WS_CAPTION : style & ~WS_CAPTION);
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }

        protected override void WndProc(ref Message m)
        {
            // Handled without calling base, so Windows never reserves a frame: returning 0 keeps
            // the proposed window rectangle as the client area. A maximized window gets the
            // monitor's working area as its client rectangle instead.
            if (m.Msg == WM_NCCALCSIZE)
            {
                // клиентская область — всё окно; развёрнутое — по рабочей области экрана
                if (m.WParam != IntPtr.Zero && IsZoomed(m.HWnd))
                {
                    Rectangle area = Screen.FromHandle(m.HWnd).WorkingArea;
                    NCCALCSIZE_PARAMS p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                    p.R0 = new RECT { L = area.Left, T = area.Top, R = area.Right, B = area.Bottom };
                    Marshal.StructureToPtr(p, m.LParam, false);
                }
                m.Result = IntPtr.Zero;
                return;
            }

            if (m.Msg == WM_SYSCOMMAND)
            {
                // The low four bits of a system-command wParam are used by Windows itself, so they
                // are masked off before the comparison.
                int cmd = (int)(m.WParam.ToInt64() & 0xFFF0);
                // Turns the system caption on before minimizing. The message then falls through to
                // base.WndProc at the end, so the minimize still happens.
                if (cmd == SC_MINIMIZE)
                {
                    _capOff.Stop();
                    Caption(true);
                }
                else if (WindowState == FormWindowState.Minimized)
                {
                    // Restoring or maximizing from minimized shows the hidden browser and cancels
                    // a pending hide before base carries out the command.
                    if (cmd == SC_RESTORE || cmd == SC_MAXIMIZE)
                    {
                        if (_webReady && !_web.Visible)
                        {
                            _hideWeb.Stop();
                            _web.Visible = true;
                        }
                    }
                }
            }

            // Only in Normal state; maximized and minimized windows fall through to base
            // unchanged. Base runs first, and only points it reports as client area get
            // reclassified.
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                base.WndProc(ref m);
                if (m.Result == (IntPtr)HTCLIENT)
                {
                    long lp = m.LParam.ToInt64();
                    // LPARAM holds screen coordinates as signed 16-bit halves; the short casts
                    // keep negative values on monitors left of or above the primary one.
                    Point pt = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                    int grip = GripPx;
                    int corner = grip * 3;
                    int w = ClientSize.Width;
                    int h = ClientSize.Height;
                    bool left = pt.X < grip;
                    bool right = pt.X >= w - grip;
                    bool top = pt.Y < grip;
                    bool bottom = pt.Y >= h - grip;
                    bool nearLeft = pt.X < corner;
                    bool nearRight = pt.X >= w - corner;
                    bool nearTop = pt.Y < corner;
                    bool nearBottom = pt.Y >= h - corner;
                    // Corners are tested first, across a band three grips long on each edge.
                    // Example at 96 DPI: grip 5, corner 15, client 1180×740. Point (3,10) gives
                    // HTTOPLEFT, (3,100) gives HTLEFT, (600,2) gives HTTOP and (1178,735) gives
                    // HTBOTTOMRIGHT.
                    int hit =
                        top && nearLeft || left && nearTop ? HTTOPLEFT :
                        top && nearRight || right && nearTop ? HTTOPRIGHT :
                        bottom && nearLeft || left && nearBottom ? HTBOTTOMLEFT :
                        bottom && nearRight || right && nearBottom ? HTBOTTOMRIGHT :
                        left ? HTLEFT :
                        right ? HTRIGHT :
                        top ? HTTOP :
                        bottom ? HTBOTTOM :
                        HTCLIENT;
                    m.Result = (IntPtr)hit;
                }
                // Returns here so base.WndProc is not called a second time.
                return;
            }

            if (m.Msg == WM_GETMINMAXINFO)
            {
                // развёрнутое окно не заходит под панель задач
                base.WndProc(ref m);
                // Base fills defaults first; any failure below leaves those values in place.
                try
                {
                    Screen screen = Screen.FromHandle(m.HWnd);
                    MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    // Positions are relative to the monitor bounds. With a 40 px taskbar at the
                    // top, WorkingArea.Top 40 minus Bounds.Top 0 gives MaxPosition.Y 40, and
                    // MaxSize.Y is the height less 40.
                    mmi.MaxPosition.X = screen.WorkingArea.Left - screen.Bounds.Left;
                    mmi.MaxPosition.Y = screen.WorkingArea.Top - screen.Bounds.Top;
                    mmi.MaxSize.X = screen.WorkingArea.Width;
                    mmi.MaxSize.Y = screen.WorkingArea.Height;
                    Marshal.StructureToPtr(mmi, m.LParam, false);
                }
                catch
                {
                }
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FormWindowState state = WindowState;
            // The grip padding exists only in Normal state; maximized and minimized windows let
            // the browser fill the whole window.
            int pad = state == FormWindowState.Normal ? GripPx : 0;
            if (Padding.Left != pad || Padding.Top != pad)
            {
                Padding = new Padding(pad);
            }
            // Before InitWeb finishes, browser visibility is not touched; InitWeb handles a
            // minimized start itself.
            if (_webReady)
            {
                if (state != FormWindowState.Minimized)
                {
                    _hideWeb.Stop();
                    if (!_web.Visible)
                    {
                        _web.Visible = true;
                    }
                }
                else if (_web.Visible)
                {
                    // Restarting the timer moves the hide to 450 ms after the latest minimized
                    // resize.
                    _hideWeb.Stop();
                    _hideWeb.Start();
                }
            }
            // Every non-minimized resize, including a restore from minimize, schedules the caption
            // to be removed again, which undoes the Caption(true) done for minimize.
            if (state != FormWindowState.Minimized && IsHandleCreated)
            {
                _capOff.Stop();
                _capOff.Start();
            }
            // winState goes to the page only when the state really changes, not on every resize.
            if (state != _lastState)
            {
                _lastState = state;
                Push("winState", new { max = state == FormWindowState.Maximized, min = state == FormWindowState.Minimized });
            }
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            // A maximized window keeps zero padding; Normal state gets the grip width for the new
            // DPI.
            if (WindowState == FormWindowState.Normal)
            {
                Padding = new Padding(GripPx);
            }
        }
#endif

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The one-pixel border sits in the grip band. The -1 is needed because DrawRectangle
            // also paints the right and bottom edge pixels.
            if (WindowState == FormWindowState.Normal)
            {
                using (Pen pen = new Pen(Color.FromArgb(46, 54, 58)))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                }
            }
        }

        // кнопки своей панели заголовка
        private object WinCmd(string action)
        {
            switch (action)
            {
                case "min":
                    // Minimize and maximize go through WM_SYSCOMMAND, so WndProc's caption and
                    // browser handling runs the same way as for the system menu.
                    SendMessage(Handle, WM_SYSCOMMAND, (IntPtr)SC_MINIMIZE, IntPtr.Zero);
                    break;
                case "max":
                    SendMessage(Handle, WM_SYSCOMMAND,
                        (IntPtr)(WindowState != FormWindowState.Maximized ? SC_MAXIMIZE : SC_RESTORE), IntPtr.Zero);
                    break;
                case "close":
                    // Close is queued so this command finishes first, and then it goes through
                    // OnFormClosing, which may only hide the window to the tray.
                    BeginInvoke(new Action(Close));
                    break;
                case "drag":
                    if (WindowState == FormWindowState.Normal)
                    {
                        // Releases the mouse capture held for the page and sends a caption
                        // button-down, so Windows runs its own move loop. A maximized window is
                        // not dragged.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    }
                    break;
            }
            // Every action, including an unknown one, returns the current maximized state;
            // SendMessage is synchronous, so max already reflects the change.
            return new { max = WindowState == FormWindowState.Maximized };
        }

        private async Task InitWeb()
        {
            try
            {
                // The WebView2 loader DLL is taken from Paths.Bin, and browser profile data is
                // kept in Paths.WebData.
                CoreWebView2Environment.SetLoaderDllFolderPath(Paths.Bin);
                _env = await CoreWebView2Environment.CreateAsync(null, Paths.WebData, null);
                await _web.EnsureCoreWebView2Async(_env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the WebView2 runtime there is no interface, so the user is offered the
                // download page and the launcher quits either way.
                if (MessageBox.Show("Для лаунчера нужен компонент Microsoft Edge WebView2 (бесплатный, от Microsoft). Открыть страницу загрузки?",
                        "ObtaFen", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                }
                Quit();
                return;
            }

            CoreWebView2 core = _web.CoreWebView2;
            // Every request to the page's own host is answered here from Resources.Ui rather than
            // over the network.
            core.AddWebResourceRequestedFilter("https://app.teldalio/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) =>
            {
                try
                {
                    // The leading slash is trimmed and escapes are decoded: /img/a%20b.png becomes
                    // img/a b.png, and a bare / becomes index.html.
                    string path = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
                    if (path.Length == 0)
                    {
                        path = "index.html";
                    }
                    byte[] body = Resources.Ui(path);
                    // A missing resource gets a 404. A found one gets its MIME type from the
                    // extension, plus no-store so every load reads the resource again.
                    e.Response = body == null
                        ? _env.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain")
                        : _env.CreateWebResourceResponse(new MemoryStream(body), 200, "OK", "Content-Type: " + Mime(path) + "\r\nCache-Control: no-store");
                }
                catch (Exception ex)
                {
                    // On an exception the response is left unset and only a log line is written.
                    Log.Write("Окно: " + ex.Message);
                }
            };
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Pages never open browser windows; the address goes to OpenUrl, which hands only some
            // schemes to the shell.
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                OpenUrl(e.Uri);
            };
            core.NavigationStarting += (s, e) =>
            {
                // Navigation away from the page's host is cancelled and passed to OpenUrl, so the
                // view always stays on the embedded interface.
                if (!e.Uri.StartsWith("https://app.teldalio/"))
                {
                    e.Cancel = true;
                    OpenUrl(e.Uri);
                }
            };
            // Each page message starts its own OnMessage, so slow commands do not block later ones
            // and replies may arrive out of order.
            core.WebMessageReceived += async (s, e) => await OnMessage(e.WebMessageAsJson);

            _web.Source = new Uri("https://app.teldalio/index.html");
            // Set right after assigning Source, not when navigation completes.
            _webReady = true;
            // After a hidden start the browser is hidden straight away, since OnResize could not
            // do it before _webReady was set.
            if (WindowState == FormWindowState.Minimized)
            {
                _web.Visible = false;
            }
            // Api.Hello is skipped when Config.TestMode is set.
            if (!Config.TestMode)
            {
                Api.Hello(_st);
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // Only https, mailto and tg addresses reach the shell; anything else, including
                // http, is ignored. A null url throws inside the try and is swallowed.
                if (url.StartsWith("https://") || url.StartsWith("mailto:") || url.StartsWith("tg://"))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch
            {
            }
        }

        private static string Mime(string path)
        {
            // The extension is lower-cased, so LOGO.PNG maps to image/png; an unknown or missing
            // extension gives application/octet-stream.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json; charset=utf-8";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".jpeg":
                case ".jpg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                case ".woff2": return "font/woff2";
                default: return "application/octet-stream";
            }
        }

        // событие в интерфейс
        private void Push(string ev, object data)
        {
            try
            {
                // Updater and game callbacks can call Push from other threads, so it re-posts
                // itself to the UI thread before touching WebView2.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => Push(ev, data)));
                    return;
                }
                // Before the browser is created CoreWebView2 is null and the event is dropped;
                // every error here is swallowed.
                _web.CoreWebView2?.PostWebMessageAsJson(J.Str(new { @event = ev, data = data }));
            }
            catch
            {
            }
        }

        private async Task OnMessage(string json)
        {
            // Missing args become an empty dictionary, so Dispatch never receives null and can
            // call ContainsKey directly.
            Dictionary<string, object> msg = J.Obj(json);
            string id = J.Get(msg, "id", null);
            object result = null;
            string error = null;
            try
            {
                result = await Dispatch(J.Get(msg, "cmd", null), J.GetObj(msg, "args") ?? new Dictionary<string, object>());
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Log.Write("Команда " + J.Get(msg, "cmd", null) + ": " + ex);
            }
            // The reply always echoes id so the page can match it to its request. ok is true only
            // when Dispatch did not throw, and result stays null on error.
            _web.CoreWebView2.PostWebMessageAsJson(J.Str(new { id = id, ok = error == null, result = result, error = error }));
        }

        private async Task<object> Dispatch(string cmd, Dictionary<string, object> a)
        {
            // Each case returns an object or primitive that OnMessage puts into the reply's
            // result. An unknown command throws, which OnMessage turns into an error reply.
            switch (cmd)
            {
                case "state":
                    return new
                    {
                        launcher = Program.Version,
                        hasKey = Api.HasToken,
                        lang = _st.Lang,
                        gameDir = _st.GameDir,
                        tray = _st.Tray,
                        background = _st.Background,
                        liveBg = _st.LiveBg,
                        installed = _upd.InstalledVersion,
                        gameBytes = _upd.InstalledBytes,
                        running = _game.Running,
                        busy = _upd.Busy,
                        machine = Machine.Name,
                        lastOk = _st.LastOkCheck,
                        offlineHours = Config.OfflinePlayHours,
                        max = WindowState == FormWindowState.Maximized
                    };
                case "activate":
                {
                    ApiResult r = await Api.Activate(J.Get(a, "key", null), _st);
                    return new
                    {
                        ok = r.Ok,
                        code = r.Code,
                        who = r.Data == null ? null : J.Get(r.Data, "who", null),
                        nick = r.Data == null ? null : J.Get(r.Data, "nick", null),
                        nickNeed = r.Data != null && J.GetBool(r.Data, "nickNeed")
                    };
                }
                case "check":
                {
                    // A successful check stamps LastOkCheck, stores _lastCheck and starts
                    // SelfUpdate with the launcher part without awaiting it, so the reply is not
                    // delayed.
                    ApiResult r = await Api.Check(_upd.InstalledVersion);
                    if (r.Ok)
                    {
                        _st.LastOkCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _st.Save();
                        _lastCheck = r.Data;
                        _ = SelfUpdate(J.GetObj(r.Data, "launcher"));
                    }
                    return new { ok = r.Ok, code = r.Code, data = r.Data };
                }
                case "news":
                    // The page's lang wins; without one the saved language is used.
                    return (await Api.News(J.Get(a, "lang", _st.Lang))).Data;
                case "online":
                {
                    ApiResult r = await Api.Online();
                    // n is -1 when the request fails or has no data.
                    return new { ok = r.Ok, n = r.Ok && r.Data != null ? J.GetLong(r.Data, "online") : -1L };
                }
                case "update":
                    // Only starts the download and returns true at once; progress arrives later as
                    // progress events.
                    _ = _upd.Run(J.GetBool(a, "verify"));
                    return true;
                case "pause":
                    _upd.Cancel();
                    return true;
                case "play":
                    return await PlayChecked();
                case "logout":
                    // The key and nick from the last check are saved as the previous ones before
                    // Api.Logout, so prevKey can offer them later; without a check nothing is
                    // saved.
                    if (_lastCheck != null)
                    {
                        _st.PrevKey = J.Get(_lastCheck, "key", null);
                        _st.PrevNick = J.Get(_lastCheck, "nick", null);
                        _st.Save();
                    }
                    Api.Logout();
                    return true;
                case "prevKey":
                    return new { has = Api.HasPrev, key = _st.PrevKey, nick = _st.PrevNick };
                case "restoreKey":
                    return new { ok = Api.RestorePrev() };
                case "open":
                    OpenUrl(J.Get(a, "url", null));
                    return true;
                case "setLang":
                    // Any value other than en is stored as ru.
                    _st.Lang = J.Get(a, "lang", null) == "en" ? "en" : "ru";
                    _st.Save();
                    return true;
                case "setOpt":
                    // Only the options present in args change; the others keep their saved values.
                    if (a.ContainsKey("tray"))
                    {
                        _st.Tray = J.GetBool(a, "tray");
                    }
                    if (a.ContainsKey("background"))
                    {
                        _st.Background = J.GetBool(a, "background");
                    }
                    if (a.ContainsKey("liveBg"))
                    {
                        _st.LiveBg = J.GetBool(a, "liveBg");
                    }
                    _st.Save();
                    return true;
                case "chooseDir":
                    return ChooseDir();
                case "dirInfo":
                    return DirInfo();
                case "bug":
                {
                    // Logs are zipped only on request, and the zip is deleted after sending
                    // whether or not the report went through.
                    string zip = J.GetBool(a, "logs") ? _game.CollectLogs(null) : null;
                    ApiResult r = await Api.Bug(J.Get(a, "text", null), _upd.InstalledVersion, _game.SysJson(), zip);
                    try
                    {
                        if (zip != null)
                        {
                            File.Delete(zip);
                        }
                    }
                    catch
                    {
                    }
                    return new { ok = r.Ok, code = r.Code };
                }
                case "review":
                    return new { ok = (await Api.Review((int)J.GetLong(a, "stars"), J.Get(a, "text", null), _upd.InstalledVersion)).Ok };
                case "uninstall":
                    return await Uninstall();
                case "openFolder":
                    if (Directory.Exists(_st.GameDir))
                    {
                        Process.Start("explorer.exe", "\"" + _st.GameDir + "\"");
                    }
                    return true;
                case "quit":
                    Quit();
                    return true;
                case "win":
                    return WinCmd(J.Get(a, "a", null));
                case "nick":
                {
                    ApiResult r = await Api.Nick(J.Get(a, "nick", null));
                    return new { ok = r.Ok, code = r.Code, nick = r.Data == null ? null : J.Get(r.Data, "nick", null) };
                }
                case "nickCheck":
                {
                    ApiResult r = await Api.NickCheck(J.Get(a, "nick", null));
                    if (!r.Ok)
                    {
                        return new { ok = false, code = r.Code };
                    }
                    return new { ok = true, free = J.GetBool(r.Data, "free"), bad = J.GetBool(r.Data, "bad"), same = J.GetBool(r.Data, "same") };
                }
                case "copy":
                    try
                    {
                        // Null text becomes an empty string; any clipboard exception returns false
                        // instead of an error reply.
                        Clipboard.SetText(J.Get(a, "text", null) ?? "");
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                case "event":
                {
                    string kind = J.Get(a, "kind", null);
                    // Only support_open is forwarded; other kinds are acknowledged and dropped.
                    if (kind == "support_open")
                    {
                        Api.Event(kind, null, null);
                    }
                    return true;
                }
                default:
                    throw new Exception("неизвестная команда " + cmd);
            }
        }

        private object ChooseDir()
        {
            // Refused with code busy while the updater works or the game runs.
            if (_upd.Busy || _game.Running)
            {
                return new { ok = false, code = "busy" };
            }
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = _st.Lang == "en" ? "Folder for ObtaFen games" : "Папка для игр ObtaFen";
            dlg.SelectedPath = _st.GameDir;
            dlg.ShowNewFolderButton = true;
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return new { ok = false };
                }
                // The game always lives in a GoneMissing subfolder of the chosen folder: picking
                // D:\Games gives D:\Games\GoneMissing. Choosing the current location returns ok
                // false.
                string dir = Path.Combine(dlg.SelectedPath, "GoneMissing");
                if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(_st.GameDir), StringComparison.OrdinalIgnoreCase))
                {
                    return new { ok = false };
                }
                bool moved = false;
                try
                {
                    // на том же диске игру переносим вместе с папкой
                    if (Directory.Exists(_st.GameDir) && !Directory.Exists(dir) && Path.GetPathRoot(dir) == Path.GetPathRoot(_st.GameDir))
                    {
                        // A move happens only when the old folder exists, the target does not and
                        // both share a root. Otherwise only the setting changes and the old files
                        // stay where they are.
                        Directory.CreateDirectory(Path.GetDirectoryName(dir));
                        Directory.Move(_st.GameDir, dir);
                        moved = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Перенос папки: " + ex.Message);
                }
                // The setting changes even when the move failed or was not tried; moved tells the
                // page which case occurred.
                _st.GameDir = dir;
                _st.Save();
                return new { ok = true, dir = dir, moved = moved };
            }
        }

        private async Task<object> Uninstall()
        {
            if (_game.Running)
            {
                return new { ok = false, code = "running", freed = 0L };
            }
            if (_upd.Busy)
            {
                return new { ok = false, code = "busy", freed = 0L };
            }
            // The removal runs on a pool thread so the window keeps responding; the same result
            // object is logged and returned.
            object res = await Task.Run<object>(() => _upd.Uninstall());
            Log.Write("Удалить игру: " + J.Str(res));
            return res;
        }

        private object DirInfo()
        {
            string dir = _st.GameDir;
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(dir));
                DriveInfo drive = new DriveInfo(root);
                // free is -1 when the drive is not ready; a bad path is logged and returns ok
                // false with free -1.
                return new { ok = true, dir = dir, root = root, free = drive.IsReady ? drive.AvailableFreeSpace : -1L };
            }
            catch (Exception ex)
            {
                Log.Write("dirInfo: " + ex.Message);
                return new { ok = false, dir = dir, root = "", free = -1L };
            }
        }

        // перед запуском — короткая проверка версии на сервере
        private async Task<string> PlayChecked()
        {
            // running and busy stop the launch before any network call.
            if (_game.Running)
            {
                return "running";
            }
            if (_upd.Busy)
            {
                return "busy";
            }
            try
            {
                Task<ApiResult> check = Api.Check(_upd.InstalledVersion);
                // The check races a 6 s delay. If it loses, the game starts anyway, and the
                // check's later result is ignored.
                if (await Task.WhenAny(check, Task.Delay(6000)) == check)
                {
                    // The check has already completed, so Result does not block here.
                    ApiResult r = check.Result;
                    if (r.Ok && r.Data != null)
                    {
                        _st.LastOkCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _st.Save();
                        _lastCheck = r.Data;
                        Push("checked", r.Data);
                        Dictionary<string, object> ver = J.GetObj(r.Data, "version");
                        string server = ver == null ? null : J.Get(ver, "version", null);
                        // A different non-empty server version returns update and does not launch.
                        // A failed check, an empty version or an exception lets the game start.
                        if (!string.IsNullOrEmpty(server) && server != _upd.InstalledVersion)
                        {
                            Log.Write("Играть: на сервере " + server + ", стоит " + (_upd.InstalledVersion ?? "—") + " — сначала обновление");
                            return "update";
                        }
                    }
                }
                else
                {
                    Log.Write("Играть: проверка обновления дольше 6 с — запускаю без неё");
                }
            }
            catch (Exception ex)
            {
                Log.Write("Играть: проверка обновления — " + ex.Message);
            }
            return await _game.Start();
        }

        // новая версия лаунчера: проверка подписи и хэша, замена exe и перезапуск
        private async Task SelfUpdate(Dictionary<string, object> info)
        {
            try
            {
                string v = info == null ? null : J.Get(info, "version", null);
                string sha = info == null ? null : J.Get(info, "sha256", null);
                string sig = info == null ? null : J.Get(info, "sig", null);
                Version newer;
                // Runs only for a parseable version above Program.Version. For example, 1.4.0
                // against 1.3.9 proceeds, while an equal, lower or unparsable one returns quietly.
                if (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(sha) || !Version.TryParse(v, out newer) || !(newer > Version.Parse(Program.Version)))
                {
                    return;
                }
                // The signed text joins the fixed prefix, version and hash, so a signature is
                // valid only for that exact pair.
                if (string.IsNullOrEmpty(sig) || !Sign.Verify("EltaNia|" + v + "|" + sha, sig))
                {
                    Log.Write("Обновление лаунчера: нет подписи — пропускаю");
                    return;
                }
                // Skipped while downloading or playing; nothing retries here, and the next check
                // or background run calls SelfUpdate again.
                if (_upd.Busy || _game.Running)
                {
                    return;
                }
                string tmp = Path.Combine(Paths.Root, "EltaNia.new");
                byte[] bytes = await Api.Http.GetByteArrayAsync(Config.Server + "/dl/launcher?update=1");
                // The whole file is held in memory and its hash compared as a hex string before
                // anything touches the disk.
                if (Hash.Sha256Hex(bytes) != sha)
                {
                    Log.Write("Обновление лаунчера: хэш не совпал");
                    return;
                }
                // The new exe is staged under Paths.Root. The running exe is then renamed to
                // .old.exe, since Windows allows renaming a running file but not overwriting it,
                // and the staged file takes its name; any older backup is deleted first.
                File.WriteAllBytes(tmp, bytes);
                string exe = Paths.InstalledExe;
                if (File.Exists(exe + ".old.exe"))
                {
                    File.Delete(exe + ".old.exe");
                }
                File.Move(exe, exe + ".old.exe");
                File.Move(tmp, exe);
                Log.Write("Лаунчер обновлён до " + v);
                Api.Event("launcher_update", new { from = Program.Version, to = v }, null);
                Push("launcherUpdated", new { version = v });
                // Gives the page 1.5 s to show launcherUpdated, then restarts on the UI thread.
                await Task.Delay(1500);
                BeginInvoke(new Action(Program.Restart));
            }
            catch (Exception ex)
            {
                Log.Write("Обновление лаунчера: " + ex.Message);
            }
        }

        private async Task BackgroundUpdate()
        {
            // Without a token or with the background option off nothing is checked, and a run
            // already in progress makes this call a no-op.
            if (!Api.HasToken || _bgRun || !_st.Background)
            {
                return;
            }
            // While busy, the run is only marked pending; the game-exit handler picks it up.
            if (_upd.Busy || _game.Running)
            {
                _bgPending = true;
                return;
            }
            _bgRun = true;
            _bgPending = false;
            // Stamped at the start, so ShowFromTray's one-minute throttle counts from when a run
            // began.
            _bgLast = DateTime.UtcNow;
            try
            {
                ApiResult hello = await Api.HelloVer();
                if (!hello.Ok)
                {
                    return;
                }
                _ = SelfUpdate(J.GetObj(hello.Data, "launcher"));
                bool tester = _lastCheck != null && J.GetBool(_lastCheck, "tester");
                Dictionary<string, object> game = J.GetObj(hello.Data, "game");
                // Testers compare against the testers channel and others against all, using the
                // tester flag from the last full check.
                string latest = game == null ? null : J.Get(game, tester ? "testers" : "all", null);
                string installed = _upd.InstalledVersion;
                // No installed version means nothing is downloaded in the background; only an
                // existing install is updated.
                if (string.IsNullOrEmpty(latest) || installed == null || latest == installed)
                {
                    return;
                }
                ApiResult r = await Api.Check(installed);
                if (!r.Ok)
                {
                    return;
                }
                _st.LastOkCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _st.Save();
                _lastCheck = r.Data;
                Push("bgChecked", r.Data);
                Dictionary<string, object> ver = J.GetObj(r.Data, "version");
                string v = ver == null ? null : J.Get(ver, "version", null);
                // Busy and running are re-checked because the awaits above let the user start a
                // download or the game meanwhile.
                if (v == null || v == _upd.InstalledVersion || _upd.Busy || _game.Running)
                {
                    return;
                }
                Push("bgUpdate", new { version = v });
                // A balloon appears only when the download reports success and the window is
                // hidden.
                if (await _upd.Run(false) && !Visible)
                {
                    _tray.ShowBalloonTip(5000, "ObtaFen",
                        _st.Lang == "en" ? "Version " + v + " is downloaded — ready to play." : "Версия " + v + " скачана — можно играть.",
                        ToolTipIcon.Info);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Фоновая проверка: " + ex.Message);
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so later runs are not
                // blocked.
                _bgRun = false;
            }
        }

        public void ShowFromTray()
        {
            // Brings the taskbar button back, since a hidden start turned it off.
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
            // Shown windows trigger a background check at most once a minute, counted from
            // _bgLast.
            if ((DateTime.UtcNow - _bgLast).TotalMinutes >= 1.0)
            {
                _ = BackgroundUpdate();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // With the tray option on, a user close only hides the window. Quit sets _quitting so
            // its own close goes through, and other close reasons always close.
            if (!_quitting && _st.Tray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (_upd.Busy)
                {
                    _tray.ShowBalloonTip(3000, "ObtaFen",
                        _st.Lang == "en" ? "Downloading in the background." : "Игра качается в фоне. Лаунчер — у часов.",
                        ToolTipIcon.Info);
                }
                return;
            }
            // The game runner is told before the tray icon is removed and the form closes.
            _game?.LauncherQuitting();
            _tray.Visible = false;
            base.OnFormClosing(e);
        }

        private void Quit()
        {
            // _quitting lets OnFormClosing allow the close that Application.Exit starts; the
            // download is cancelled first.
            _quitting = true;
            _upd.Cancel();
            _tray.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Field order must match the Win32 MINMAXINFO layout, because Marshal copies it by
        /// position.
        /// </summary>
        private struct MINMAXINFO
        {
            public POINT Reserved;
            public POINT MaxSize;
            public POINT MaxPosition;
            public POINT MinTrackSize;
            public POINT MaxTrackSize;
        }

        /// <summary>
        /// Matches NCCALCSIZE_PARAMS: R0 is the proposed window rectangle that WM_NCCALCSIZE turns
        /// into the client rectangle, and Pos points to the WINDOWPOS.
        /// </summary>
        private struct NCCALCSIZE_PARAMS
        {
            public RECT R0;
            public RECT R1;
            public RECT R2;
            public IntPtr Pos;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        private struct RECT
        {
            public int L;
            public int T;
            public int R;
            public int B;
        }
    }
}
