// Test helper: a scripted HTTP server at Config.Server for the in-process tests (tests/run points it at a loopback port).
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace ObtaFen.Tests
{
    sealed class Listener : IDisposable
    {
        readonly HttpListener _l = new HttpListener();

        /// <summary>answer: request → (status, body); a string body goes out as UTF-8 JSON.</summary>
        public Listener(Func<HttpListenerRequest, Tuple<int, object>> answer)
        {
            _l.Prefixes.Add(ObtaFen.Config.Server.TrimEnd('/') + "/");
            _l.Start();
            new Thread(() =>
            {
                while (_l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _l.GetContext(); } catch { return; }
                    try
                    {
                        var a = answer(c.Request);
                        byte[] body = a.Item2 as byte[] ?? Encoding.UTF8.GetBytes(a.Item2 as string ?? Launcher.Json.Serialize(a.Item2));
                        c.Response.StatusCode = a.Item1;
                        c.Response.ContentLength64 = body.Length;
                        c.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    catch { c.Response.StatusCode = 500; }
                    try { c.Response.Close(); } catch { }
                }
            }) { IsBackground = true }.Start();
        }

        public static Tuple<int, object> Reply(int status, object body) { return Tuple.Create(status, body); }

        public void Dispose() { try { _l.Stop(); _l.Close(); } catch { } }
    }
}
