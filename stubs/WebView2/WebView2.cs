/*
 * Stand-in for the WebView2 renderer, which cannot run here. It keeps the real namespaces and only
 * the members the launcher uses. In place of a page it talks on the process's standard streams, a
 * line each, and raises its events on the UI thread:
 *   in:  {...}        a page message (WebMessageReceived with that JSON)
 *        GET <url>    a resource request (WebResourceRequested, where a filter matches)
 *        NAV <url>    NavigationStarting;  NEW <url>  NewWindowRequested
 *   out: each PostWebMessageAsJson text on its own line; notes of its own start with "# ",
 *        e.g. "# GET <url> 404 0 text/plain" (status, bytes, content type) or "# NAV <url> cancelled".
 * Setting Source does NAV, then GET of that address, as a page load would.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri _source;
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                if (CoreWebView2 != null && !CoreWebView2.Navigate(value.ToString())) return;
                CoreWebView2?.Get(value.ToString());
            }
        }

        /// <summary>
        /// Ignores env and creates the core at once, returning a finished task; in the real
        /// control, initialization is asynchronous and uses the environment passed in.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                var reader = new Thread(CoreWebView2.ReadInput) { IsBackground = true };
                reader.Start();
            }
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All = 0 }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Empty in this stub; the real method sets the folder from which WebView2Loader.dll is
        /// loaded.
        /// </summary>
        public static void SetLoaderDllFolderPath(string path) { }

        /// <summary>
        /// Ignores browserFolder and options, only creates the user data folder, and never throws
        /// WebView2RuntimeNotFoundException, unlike the real method, which looks for an installed
        /// runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder, object options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    /// <summary>
    /// These settings are only stored and change nothing here, while the real ones switch browser
    /// features on and off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        static readonly object Out = new object();
        readonly Control _host;
        readonly List<Regex> _filters = new List<Regex>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(Control host) { _host = host; }

        /// <summary>
        /// The context argument is ignored here, unlike the real method, which also matches on the
        /// resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$"));
        }

        public void PostWebMessageAsJson(string json) { Write(json); }

        static void Write(string line)
        {
            lock (Out) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        /// <summary>Reads the standard input a line at a time and hands each line to the UI thread.</summary>
        internal void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string l = line.Trim();
                if (l.Length == 0) continue;
                try { _host.BeginInvoke(new Action(() => Handle(l))); }
                catch (Exception e) { Write("# " + e.Message); }
            }
        }

        void Handle(string l)
        {
            if (l.StartsWith("{")) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = l }); return; }
            int sp = l.IndexOf(' ');
            string verb = sp < 0 ? l : l.Substring(0, sp), url = sp < 0 ? "" : l.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "GET": Get(url); break;
                case "NAV": Navigate(url); break;
                case "NEW":
                    var n = new CoreWebView2NewWindowRequestedEventArgs { Uri = url };
                    NewWindowRequested?.Invoke(this, n);
                    Write("# NEW " + url + (n.Handled ? " handled" : ""));
                    break;
                default: Write("# unknown: " + l); break;
            }
        }

        /// <summary>Raises NavigationStarting; false when a handler cancelled it.</summary>
        internal bool Navigate(string url)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = url };
            NavigationStarting?.Invoke(this, e);
            Write("# NAV " + url + (e.Cancel ? " cancelled" : ""));
            return !e.Cancel;
        }

        internal void Get(string url)
        {
            if (!_filters.Exists(f => f.IsMatch(url))) { Write("# GET " + url + " not filtered"); return; }
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = url } };
            WebResourceRequested?.Invoke(this, e);
            var r = e.Response;
            if (r == null) { Write("# GET " + url + " no response"); return; }
            long bytes = 0;
            if (r.Content != null) using (var ms = new MemoryStream()) { r.Content.CopyTo(ms); bytes = ms.Length; }
            Match type = Regex.Match(r.Headers ?? "", @"(?im)^Content-Type:\s*(.+?)\s*$");
            Write("# GET " + url + " " + r.StatusCode + " " + bytes + " " + (type.Success ? type.Groups[1].Value : "-"));
        }
    }
}
