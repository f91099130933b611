using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of every driver: the callbacks that the control program hooks, and the polling period.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public int pollingSeconds { get; set; } = 60;

        public virtual void Dispose() { }
    }
}
