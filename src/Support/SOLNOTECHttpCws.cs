/*
 * Wraps an HttpListener to receive HTTP requests. Link adds one prefix and starts the listener,
 * then starts a background thread that takes requests one at a time, reads each whole body with
 * the request's encoding, and passes the path and query and the body to onRequest. A start failure
 * returns false, and for the two already-registered codes it also raises onDuplicate. Dispose
 * closes the listener, which ends the serving thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A small HTTP server: every request is handed to onRequest with its path and query and its
    /// body, and answered 200.
    /// </summary>
    public class SOLNOTECHttpCws : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string, string> onRequest;
        public Action onDuplicate;

        /// <summary>
        /// The codes for a prefix that this process has already registered: Windows' own, and the
        /// one of the managed listener that other systems use.
        /// </summary>
        private const int cAlreadyExists = 183;
        private const int cAlreadyListening = 400;

        private readonly HttpListener apListener = new HttpListener();

        public bool IsSupported { get { return HttpListener.IsSupported; } }
        public bool IsListening { get { return apListener.IsListening; } }

        public bool Link(string prefix)
        {
            onConsole?.Invoke($"SOLNOTECHttpCws.Link ({prefix})");

            try
            {
                apListener.Prefixes.Add(prefix);
                apListener.Start();
            }
            catch (HttpListenerException e)
            {
                // Both codes still fall through to return false, so the caller sees a failure even
                // when onDuplicate fires.
                if (e.ErrorCode == cAlreadyExists || e.ErrorCode == cAlreadyListening)
                    onDuplicate?.Invoke();

                onConsole?.Invoke($"SOLNOTECHttpCws.Link ({prefix}): {e.Message}");
                return false;
            }

            // The thread is started only once Start has succeeded, so the loop's IsListening check
            // passes on its first pass; as a background thread it does not keep the process alive.
            new Thread(aoServe) { Name = "SOLNOTECHttpCws " + prefix, IsBackground = true }.Start();
            return true;
        }
        private void aoServe()
        {
            while (apListener.IsListening)
            {
                HttpListenerContext ldContext;

                try
                {
                    // GetContext blocks until a request arrives; any exception here, including the
                    // one raised once Dispose closes the listener, ends the thread.
                    ldContext = apListener.GetContext();
                }
                catch (Exception)
                { return; } // closed

                // Failures in reading the body or in onRequest are caught apart from the reply, so
                // the request is still answered and the loop goes on.
                try
                {
                    string lsBody;

                    using (var ldReader = new StreamReader(ldContext.Request.InputStream, ldContext.Request.ContentEncoding))
                        lsBody = ldReader.ReadToEnd();

                    onRequest?.Invoke(ldContext.Request.Url.PathAndQuery, lsBody);
                }
                catch (Exception e)
                { onException?.Invoke("SOLNOTECHttpCws.Serve", e); }

                try
                {
                    // The status is 200 even when the handler threw, and the response closes with
                    // an empty body.
                    ldContext.Response.StatusCode = 200;
                    ldContext.Response.Close();
                }
                catch (Exception)
                { } // closed, or the caller has gone
            }
        }
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttpCws.Dispose");

            try
            {
                apListener.Close();
            }
            catch (Exception e)
            { onException?.Invoke("SOLNOTECHttpCws.Dispose", e); }
        }
    }
}
