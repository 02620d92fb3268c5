/*
 * Tells whether an interactive user is on the physical console by asking Windows for the active
 * console session, and logs when nobody is; the enum lists the outcomes of a watchdog poll.
 */
using ALNEVIO.JaldaVia.Framework;
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using System;
using System.Runtime.InteropServices;

namespace ALNEVIO.JaldaVia.Butler.Services
{
    public class TerminalHelper
    {
        [DllImport("kernel32.dll")]
        private static extern Int32 WTSGetActiveConsoleSessionId();

        private static Int32? GetActiveConsoleSessionId()
        {
            Int32 sessionId = WTSGetActiveConsoleSessionId();
            // The API returns 0xFFFFFFFF, which is -1 as Int32, when no session is attached to the
            // console; that case becomes null.
            return sessionId == -1 ? default(Int32?) : sessionId;
        }

        public static Boolean IsLoggedIn(ILog log)
        {
            if (GetActiveConsoleSessionId() != null) return true;

            log.Information(message: "No user logged in");
            return false;

        }
    }

    public enum CurrentStatusEnum
    {
        NoActiveProcess,
        DuplicateProcess,
        NotRespondingProcess,
        ProcessOK,
        NotLoggedOn
    }
}
