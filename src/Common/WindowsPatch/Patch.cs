/*
 * Base for the Windows patch classes, holding the KB numbers and forwarding diagnostic text to any
 * DebugInfoEvent subscriber; every overload ends in the string one.
 */
using System;
using System.Security.Principal;

namespace Common.WindowsPatch
{
    public delegate void DebugInfoHandler(string dbgInfo);
    class Patch
    {
        public enum KB : long
        {
            KB928991 = 928991,
        }

        public event DebugInfoHandler DebugInfoEvent;
        public void DebugInfoTrace(string dbgInfo)
        {
            // An exception thrown by a subscriber is swallowed, so tracing never disturbs the
            // caller.
            try
            {
                if (DebugInfoEvent != null)
                {
                    DebugInfoEvent(dbgInfo);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Traces the WMI status in decimal and hex, then calls the general overload through the
        /// cast, which avoids recursing into this one.
        /// </summary>
        public void DebugInfoTrace(System.Management.ManagementException ex)
        {
            string dbgInfo = "ManagementException: " + ex.ErrorCode.ToString() + " (0x" + ex.ErrorCode.ToString("X") + ")";
            DebugInfoTrace(dbgInfo);

            DebugInfoTrace((Exception)ex);
        }

        public void DebugInfoTrace(Exception ex)
        {
            string dbgInfo = "Exception: " + ex.Message + "\r\nException Detail: " + ex.ToString();
            DebugInfoTrace(dbgInfo);
        }
    }
}
