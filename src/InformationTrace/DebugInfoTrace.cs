using System;
using System.Diagnostics;

namespace InformationTrace
{
    /// <summary>
    /// Writes trace lines to the trace listeners when tracing is on; shipped builds pass false and
    /// trace nothing.
    /// </summary>
    public class DebugInfoTrace
    {
        private bool m_isTraceOn;
        private bool m_isTimeStamped;

        public DebugInfoTrace(bool isTraceOn, bool isTimeStamped)
        {
            m_isTraceOn = isTraceOn;
            m_isTimeStamped = isTimeStamped;
        }

        public void traceInfo(string info)
        {
            if (m_isTraceOn)
            {
                Trace.WriteLine(m_isTimeStamped ? DateTime.Now.ToString("HH:mm:ss.fff ") + info : info);
            }
        }
    }
}
