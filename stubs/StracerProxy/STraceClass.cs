// Stand-in for the C++ tracing library (StracerProxy) that CSTracer wraps: it writes each stamp
// as one line, with the time and the level, to standard error.
using System;

namespace StracerProxy
{
    public enum DEBUG_LEVEL
    {
        STRACE_ERROR = 1,
        STRACE_WARNING = 2,
        STRACE_TRACE = 3,
    }

    public class STraceClass
    {
        public void TraceStamp(int level, string msg)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, (DEBUG_LEVEL)level, msg.TrimEnd('\r', '\n'));
        }
    }
}
