/*
 * One HTTP connection to a device: Link sets the base address, default timeout and content type
 * without opening anything, and each request records whether it was answered, its status and, when
 * not answered, why. A refused connection, a timeout or a request ended by Dispose is reported as
 * not answered rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>HTTP connection.</summary>
    public class SOLNOTECHttp : IDisposable
    {
        private readonly HttpClient mClient;
        private TimeSpan mTimeout = TimeSpan.FromSeconds(100);
        private string mContentType = "text/plain";

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>True when the last request got a response.</summary>
        public bool Answered { get; private set; }
        /// <summary>Why the last request got no response.</summary>
        public string NoAnswerReason { get; private set; } = String.Empty;
        /// <summary>Status code of the last response.</summary>
        public int Status { get; private set; }
        /// <summary>True when the last response had a 2xx status.</summary>
        public bool Succeeded { get { return Answered && (Status >= 200) && (Status < 300); } }

        /// <summary>Creates the connection, with or without cookies and kept-alive connections.</summary>
        public SOLNOTECHttp(bool useCookies, bool keepAlive)
        {
            mClient = new HttpClient(new HttpClientHandler { UseCookies = useCookies }) { Timeout = Timeout.InfiniteTimeSpan };
            mClient.DefaultRequestHeaders.ConnectionClose = !keepAlive;
        }

        /// <summary>Sets the base address, default timeout and content type; opens nothing.</summary>
        public void Link(string baseAddress, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke($"SOLNOTECHttp: Link, baseAddress = {baseAddress}, timeout = {timeoutSeconds}");
            mClient.BaseAddress = new Uri(baseAddress);
            mTimeout = TimeSpan.FromSeconds(timeoutSeconds);
            mContentType = contentType;
        }

        /// <summary>GET with a timeout in minutes.</summary>
        public string getString(string url, int timeoutMinutes)
        {
            return send(new HttpRequestMessage(HttpMethod.Get, url), TimeSpan.FromMinutes(timeoutMinutes));
        }

        /// <summary>POST of the given content.</summary>
        public string postString(string url, string content, IDictionary<string, string> headers, string contentType)
        {
            return sendString(content, url, headers, "POST", contentType);
        }

        /// <summary>Sends the content with the given method, POST when none is given.</summary>
        public string sendString(string content, string url, IDictionary<string, string> headers, string method, string contentType)
        {
            var request = new HttpRequestMessage(new HttpMethod(method ?? "POST"), url)
            {
                Content = new StringContent(content ?? String.Empty)
            };
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? mContentType);
            foreach (var header in headers ?? new Dictionary<string, string>()) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return send(request, mTimeout);
        }

        private string send(HttpRequestMessage request, TimeSpan timeout)
        {
            onConsole?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri}");
            Answered = false;
            Status = 0;
            NoAnswerReason = String.Empty;
            try
            {
                using (var cancel = new CancellationTokenSource(timeout))
                using (var response = mClient.SendAsync(request, cancel.Token).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync(cancel.Token).GetAwaiter().GetResult();
                    Status = (int)response.StatusCode;
                    Answered = true;
                    onConsole?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri}, status = {Status}");
                    return body;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                NoAnswerReason = ex.Message;
                onConsole?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri}, no answer, {NoAnswerReason}");
                return String.Empty;
            }
            catch (Exception ex)
            {
                NoAnswerReason = ex.Message;
                onException?.Invoke($"SOLNOTECHttp: {request.Method} {request.RequestUri}", ex);
                return String.Empty;
            }
            finally { request.Dispose(); }
        }

        /// <summary>Ends any request in flight and releases the connection.</summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp: Dispose");
            mClient.Dispose();
        }
    }
}
