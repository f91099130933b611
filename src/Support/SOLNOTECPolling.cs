using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs onTimedout every period given to Start, and at once on PollNow.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;

        private readonly object aoTimer = new object();
        private SOLNOTECTimer apTimer;
        private bool abDisposed;

        /// <summary>
        /// A new Start replaces the period of the one before.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start ({seconds})");

            lock (aoTimer)
            {
                apTimer?.Dispose();
                apTimer = abDisposed ? null : new SOLNOTECTimer(() => onTimedout?.Invoke(), seconds, true, false);
            }
        }
        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling.PollNow");

            onTimedout?.Invoke();
        }
        public void Dispose()
        {
            lock (aoTimer)
            {
                abDisposed = true;
                apTimer?.Dispose();
                apTimer = null;
            }
        }
    }
}
