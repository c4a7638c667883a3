/*
 * Stand-in for the networked heating and cooling controller that SOLNOTECLennox talks to. It
 * serves HTTP on 127.0.0.1 for exactly the calls the hub makes: login, logout and registration
 * (answered 200), the long poll GET /Messages (answered with every data object queued since the
 * last poll, or held until one is queued or the poll's timeout passes) and the commands posted to
 * /Messages/Send (kept and answered {"code":1}). Stop makes it stop answering until Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LennoxController
{
    public sealed class LennoxControllerStub : IDisposable
    {
        private readonly int mPort;
        private readonly object mLock = new object();
        private readonly List<JObject> mQueue = new List<JObject>();
        private readonly List<string> mCalls = new List<string>();
        private readonly List<JObject> mSent = new List<JObject>();
        private HttpListener mListener;

        /// <summary>Prints each call.</summary>
        public Action<string> onConsole;

        public LennoxControllerStub(int port) { mPort = port; }

        /// <summary>Each call answered so far, as "METHOD path".</summary>
        public List<string> Calls { get { lock (mLock) return mCalls.ToList(); } }

        /// <summary>Each envelope posted to /Messages/Send.</summary>
        public List<JObject> Sent { get { lock (mLock) return mSent.ToList(); } }

        /// <summary>Starts answering on 127.0.0.1.</summary>
        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{mPort}/");
            listener.Start();
            lock (mLock) mListener = listener;
            Task.Run(() => accept(listener));
        }

        /// <summary>Stops answering: the port is closed and held polls are dropped.</summary>
        public void Stop()
        {
            HttpListener listener;
            lock (mLock)
            {
                listener = mListener;
                mListener = null;
                Monitor.PulseAll(mLock);
            }
            listener?.Close();
        }

        public void Dispose() { Stop(); }

        /// <summary>Queues a data object for the next poll.</summary>
        public void Queue(JObject data)
        {
            lock (mLock)
            {
                mQueue.Add(data);
                Monitor.PulseAll(mLock);
            }
        }

        private void accept(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; } // closed by Stop
                Task.Run(() => answer(listener, context));
            }
        }

        private void answer(HttpListener listener, HttpListenerContext context)
        {
            try
            {
                string method = context.Request.HttpMethod;
                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                onConsole?.Invoke($"{method} {context.Request.Url.PathAndQuery} {body}");
                string reply = String.Empty;
                int status = 200;
                if ((method == "GET") && (path == "/Messages"))
                {
                    int.TryParse(context.Request.QueryString["timeout"], out int timeout);
                    reply = poll(listener, timeout);
                    if (reply == null)
                    {
                        context.Response.Abort();
                        return;
                    }
                }
                else if ((method == "POST") && (path == "/Messages/Send"))
                {
                    lock (mLock) mSent.Add(JObject.Parse(body));
                    reply = "{\"code\":1}";
                }
                else if (!((method == "POST") && ((path == "/Messages") || (path.StartsWith("/Endpoints/") && (path.EndsWith("/Login") || path.EndsWith("/Logout"))))))
                {
                    status = 404;
                }
                lock (mLock) mCalls.Add($"{method} {path}");
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex) { onConsole?.Invoke("failed to answer: " + ex.Message); }
        }

        /// <summary>
        /// Takes every queued data object, waiting up to timeout seconds for one; null when the
        /// stand-in was stopped meanwhile.
        /// </summary>
        private string poll(HttpListener listener, int timeout)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(timeout);
            TimeSpan left;
            lock (mLock)
            {
                while ((mQueue.Count == 0) && (mListener == listener) && ((left = end - DateTime.UtcNow) > TimeSpan.Zero))
                    Monitor.Wait(mLock, left);
                if (mListener != listener) return null;
                var messages = new JArray(mQueue.Select(data => new JObject { ["data"] = data }));
                mQueue.Clear();
                return new JObject { ["messages"] = messages }.ToString(Formatting.None);
            }
        }
    }
}
