/*
 * Asks Terminal Services for the local server's sessions and walks the returned native array of
 * WTS_SESSION_INFO records. For each active session it queries the user name and keeps the user
 * name and session id as a pair. Both native buffers are released with WTSFreeMemory once their
 * data has been copied into managed values. If enumeration fails, the result is an empty list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LogonTimerService
{
    /// <summary>
    /// One entry of ListActiveUsers' result.
    /// </summary>
    public class userSession_ID_pair
    {
        /// <summary>
        /// User name without domain.
        /// </summary>
        public string userID;
        /// <summary>
        /// Terminal Services id of the session the name was read from.
        /// </summary>
        public int sessionID;
    }

    /// <summary>
    /// Lists the users of the active Terminal Services sessions on the local server.
    /// </summary>
    public class RDSessionEnumerator
    {
        /// <summary>
        /// Only sessions whose State equals this value are reported.
        /// </summary>
        private const int WTSActive = 0;
        /// <summary>
        /// Info class that asks WTSQuerySessionInformation for the session's user name.
        /// </summary>
        private const int WTSUserName = 5;

        /// <summary>
        /// Field order and types must match the native record, because both SizeOf and
        /// PtrToStructure depend on this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public string pWinStationName;
            public int State;
        }

        /// <summary>
        /// On success, ppSessionInfo points to pCount consecutive records that the caller frees
        /// with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Sessions whose name query fails or returns an empty name are skipped rather than
        /// reported.
        /// </summary>
        public static List<userSession_ID_pair> ListActiveUsers()
        {
            List<userSession_ID_pair> pairs = new List<userSession_ID_pair>();
            IntPtr sessionInfo;
            int count;
            // IntPtr.Zero addresses the local server.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessionInfo, out count))
                return pairs;

            // The record size is the stride through the array, so element 2 starts at sessionInfo
            // + 2 * size.
            int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
            for (int i = 0; i < count; i++)
            {
                var info = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessionInfo.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                if (info.State != WTSActive)
                    continue;

                IntPtr buffer;
                int bytes;
                if (WTSQuerySessionInformation(IntPtr.Zero, info.SessionID, WTSUserName, out buffer, out bytes))
                {
                    // The name is copied into a managed string before its buffer is freed on the
                    // next line, so these two steps cannot swap.
                    string userName = Marshal.PtrToStringAuto(buffer);
                    WTSFreeMemory(buffer);
                    if (!String.IsNullOrEmpty(userName))
                        pairs.Add(new userSession_ID_pair { userID = userName, sessionID = info.SessionID });
                }
            }
            // The array is freed only after every record has been read, since reading through
            // sessionInfo after this point would touch released memory.
            WTSFreeMemory(sessionInfo);
            return pairs;
        }
    }
}
