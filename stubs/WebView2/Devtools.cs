// Stand-in for Microsoft Edge WebView2: a connection to Chromium's DevTools protocol (JSON over a
// WebSocket), which the stand-in's CoreWebView2 and WebView2 use to drive the browser.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal class Devtools : IDisposable
    {
        readonly ClientWebSocket ws = new ClientWebSocket();
        readonly SemaphoreSlim envio = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pendientes =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        int ultimo;

        // Each event: its method, the session it came from (null for the browser) and its params.
        public event Action<string, string, Dictionary<string, object>> Evento;

        public static async Task<Devtools> Conecta(string url)
        {
            var d = new Devtools();
            await d.ws.ConnectAsync(new Uri(url), CancellationToken.None);
            new Thread(d.Lee) { IsBackground = true }.Start();
            return d;
        }

        public static string Json(object o)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o);
        }

        public async Task<Dictionary<string, object>> Manda(string metodo, object parametros = null, string sesion = null)
        {
            var id = Interlocked.Increment(ref ultimo);
            var espera = new TaskCompletionSource<Dictionary<string, object>>();
            pendientes[id] = espera;
            var m = new Dictionary<string, object> { { "id", id }, { "method", metodo }, { "params", parametros ?? new object() } };
            if (sesion != null) m["sessionId"] = sesion;
            var bytes = Encoding.UTF8.GetBytes(Json(m));
            await envio.WaitAsync();
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { TaskCompletionSource<Dictionary<string, object>> x; pendientes.TryRemove(id, out x); throw; }
            finally { envio.Release(); }
            return await espera.Task;
        }

        void Lee()
        {
            var buf = new byte[1 << 16];
            var mensaje = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    mensaje.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var texto = Encoding.UTF8.GetString(mensaje.ToArray());
                    mensaje.SetLength(0);
                    Reparte(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(texto));
                }
            }
            catch (Exception) { }
            // Closed: nothing waiting gets an answer any more.
            foreach (var p in pendientes.Values) p.TrySetException(new IOException("DevTools connection closed"));
        }

        void Reparte(Dictionary<string, object> m)
        {
            object v;
            if (m.TryGetValue("id", out v))
            {
                TaskCompletionSource<Dictionary<string, object>> espera;
                if (!pendientes.TryRemove(Convert.ToInt32(v), out espera)) return;
                if (m.TryGetValue("error", out v))
                    espera.TrySetException(new InvalidOperationException(Convert.ToString(((Dictionary<string, object>)v)["message"])));
                else
                    espera.TrySetResult(m.TryGetValue("result", out v) ? (Dictionary<string, object>)v : new Dictionary<string, object>());
                return;
            }
            var al = Evento;
            if (al == null || !m.TryGetValue("method", out v)) return;
            object sesion, parametros;
            m.TryGetValue("sessionId", out sesion);
            m.TryGetValue("params", out parametros);
            try { al((string)v, sesion as string, parametros as Dictionary<string, object> ?? new Dictionary<string, object>()); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try { ws.Abort(); } catch (Exception) { }
            ws.Dispose();
        }
    }
}
