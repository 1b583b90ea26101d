using StracerProxy;

/// <summary>
/// Class encapsulating STraceClass from C++ library
/// Uses the Simple_Design_Pattern for Singleton
/// </summary>
namespace ElveRo.STracer
{
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public sealed class CSTracer
    {
        private readonly STraceClass m_tracer;
        private int m_mask;

        private CSTracer()
        {
            m_tracer = new STraceClass();
        }

        private class Nested
        {
            static Nested()
            {
            }

            // ReSharper disable once EmptyConstructor
            public Nested()
            {
            }

            // ReSharper disable once InconsistentNaming
            internal static readonly CSTracer instance = new CSTracer();
        }

        /// <summary>
        /// Instantiate the container holding the static instance of this class
        /// </summary>
        public static CSTracer Instance
        {
            get { return Nested.instance; }
        }

        private void onNotify(int OldMask, int NewMask, int Command)
        {
            if (Command == 0)
                this.m_mask = 0;
            else
                this.m_mask = NewMask;
        }

        public void TraceTrace(string msg)
        {
            if (m_tracer != null)
                m_tracer.TraceStamp((int) DEBUG_LEVEL.STRACE_TRACE, msg);
        }

        public void TraceError(string msg)
        {
            if (m_tracer != null)
                m_tracer.TraceStamp((int) DEBUG_LEVEL.STRACE_ERROR, msg);
        }

        public void TraceWarning(string msg)
        {
            if (m_tracer != null)
                m_tracer.TraceStamp((int) DEBUG_LEVEL.STRACE_WARNING, msg);
        }
    }
}
