using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs action after seconds, and again every seconds when repeat is set; with now set it also
    /// runs at once. Dispose stops it.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer apTimer;

        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool now)
        {
            var liPeriod = seconds * 1000;

            apTimer = new Timer(_ => action(), null, now ? 0 : liPeriod, repeat ? liPeriod : Timeout.Infinite);
        }

        public void Dispose()
        {
            apTimer.Dispose();
        }
    }
}
