/*
 * Wraps one HttpClient per unit and records the outcome of the latest request in properties
 * instead of throwing. Link must come before any request; calling it again disposes and replaces
 * the client. Without Link, a request fails inside and is reported through onException. Each send
 * resets the outcome first. A reply of any status counts as answered, while a failed connection, a
 * timeout or a disposed client leaves Answered false with the message in NoAnswerReason.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// The HTTP client of one unit. After each request Answered tells whether an HTTP reply came,
    /// Succeeded whether it was 2xx, Status its code and Response the reply itself; NoAnswerReason
    /// tells why none came.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public HttpResponseMessage Response { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;

        private readonly bool abUseProxy;
        private readonly bool abKeepAlive;
        private HttpClient apClient;

        public SOLNOTECHttp(bool useProxy, bool keepAlive)
        {
            abUseProxy  = useProxy;
            abKeepAlive = keepAlive;
        }

        /// <summary>
        /// Points the client at baseUrl; each request then waits timeoutSeconds at most.
        /// </summary>
        public void Link(string baseUrl, int timeoutSeconds, string label)
        {
            onConsole?.Invoke($"SOLNOTECHttp.Link {label} {baseUrl}");

            apClient?.Dispose();
            apClient = new HttpClient(new SocketsHttpHandler { UseProxy = abUseProxy })
            {
                BaseAddress = new Uri(baseUrl),
                Timeout     = TimeSpan.FromSeconds(timeoutSeconds),
            };
            // With keepAlive false, every request asks the server to close the connection after
            // replying.
            apClient.DefaultRequestHeaders.ConnectionClose = !abKeepAlive;
        }

        /// <summary>
        /// Makes up to tries attempts while none is answered.
        /// </summary>
        public string getString(string path, int tries)
        {
            var lsText = string.Empty;

            // Zero or negative tries still makes one attempt. Only requests with no HTTP reply are
            // retried, so with tries 3 a 500 reply on the first GET ends the loop at once.
            for (var i = 0; i < Math.Max(1, tries); i++)
            {
                lsText = sendString("GET", path, null, null, "GET");
                if (Answered) break;
            }

            return lsText;
        }
        public string postString(string path, string body, Dictionary<string, string> headers, string label)
        {
            return sendString("POST", path, body, headers, label);
        }
        /// <summary>
        /// Sends a request of any method; the reply's body is returned, "" when none came.
        /// </summary>
        public string sendString(string method, string path, string body, Dictionary<string, string> headers, string label)
        {
            onConsole?.Invoke($"SOLNOTECHttp.{method} {label} {path}");

            Answered = Succeeded = false;
            Status = 0;
            // The previous reply is disposed here, so a caller must read what it needs from
            // Response before making the next request.
            Response?.Dispose();
            Response = null;
            NoAnswerReason = string.Empty;

            try
            {
                var ldRequest = new HttpRequestMessage(new HttpMethod(method), path);

                if (body != null)
                {
                    ldRequest.Content = new StringContent(body);
                    // StringContent sets a text/plain content type by default; clearing it means
                    // the only Content-Type sent is one the caller passes in headers.
                    ldRequest.Content.Headers.ContentType = null;
                }

                // A header the request headers reject, such as a content header, is added to the
                // content instead. When there is no body, Content is null and that header is
                // dropped.
                foreach (var leHeader in headers ?? new Dictionary<string, string>())
                    if (!ldRequest.Headers.TryAddWithoutValidation(leHeader.Key, leHeader.Value))
                        ldRequest.Content?.Headers.TryAddWithoutValidation(leHeader.Key, leHeader.Value);

                // Send blocks up to the client's Timeout; running out raises an
                // OperationCanceledException, which the first catch treats as no answer.
                Response  = apClient.Send(ldRequest);
                Answered  = true;
                Status    = (int)Response.StatusCode;
                Succeeded = Response.IsSuccessStatusCode;

                // The body is read after the status is recorded, so an error reply still returns
                // its body with Succeeded false.
                return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is ObjectDisposedException)
            {
                NoAnswerReason = e.Message;
                onConsole?.Invoke($"SOLNOTECHttp.{method} {path}: no answer, {e.Message}");
            }
            catch (Exception e)
            {
                // Any other failure, such as a missing client or a malformed path, also leaves
                // Answered false but goes to onException rather than onConsole.
                NoAnswerReason = e.Message;
                onException?.Invoke($"SOLNOTECHttp.{method} {path}", e);
            }

            return string.Empty;
        }

        public void Dispose()
        {
            Response?.Dispose();
            apClient?.Dispose();
        }
    }
}
