using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace LogonTimerService.Tests
{
    public class ControlTests : ServiceTest
    {
        [Fact]
        public void SessionChangesStopAuthorizeAndForgetTheUsersSession()
        {
            // Arguments are the daily limit, the session limit and the minimum recess, in that
            // order.
            configure("alice", 120, 60, 15);
            // Each line gives a session id followed by a user name, so alice is active in session
            // 3.
            setSessions("3 alice\n");
            stampLastRunningTime(DateTime.Now);
            start();

            // Session 9 is not alice's session, so locking it leaves her count on.
            control("session SessionLock 9");
            Assert.True(user("alice").ifCountUsage);
            control("session SessionLock 3");
            Assert.False(user("alice").ifCountUsage);
            control("session SessionUnlock 3");
            Assert.True(user("alice").ifCountUsage);

            // Daily usage now equals the 120-minute daily limit, so unlocking does not resume
            // counting. Instead the session is locked again with reason code 7, and session 3 is
            // disconnected.
            user("alice").dailyUsage = 120;
            control("session SessionLock 3");
            control("session SessionUnlock 3");
            Assert.False(user("alice").ifCountUsage);
            Assert.Contains("Locking session. Reason code: 7", logged());
            Assert.Contains("WTSDisconnectSession: session 3", terminalOutput());

            // A logoff forgets the session, and -1 marks a user who has no session.
            control("session SessionLogoff 3");
            Assert.Equal(-1, user("alice").sessionID);
        }

        [Fact]
        public void SuspendStampsTheTimeAndResumeCountsTheGapAsRecess()
        {
            // Alice needs 10 minutes of recess and bob needs 60, so the same 30-minute gap affects
            // them differently.
            configure("alice", 120, 60, 10);
            configure("bob", 120, 60, 60);
            start();
            // Zero recess and 5 minutes of session time for both, so any change after resume comes
            // from the gap alone.
            foreach (MyUser u in users)
            {
                u.RecessTime = 0;
                u.sessionTime = 5;
            }

            control("power Suspend");
            Assert.False(timerEnabled);
            Assert.InRange(lastRunningTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);

            // Moving the stamp back 30 minutes makes the suspend appear to have lasted 30 minutes.
            // ResumeAutomatic only rearms the timer. ResumeSuspend adds the 30 minutes to
            // RecessTime, and that clears alice's session time (30 ≥ 10) but not bob's (30 < 60).
            stampLastRunningTime(DateTime.Now.AddMinutes(-30));
            control("power ResumeAutomatic");
            Assert.True(timerEnabled);
            control("power ResumeSuspend");
            Assert.Equal(30, user("alice").RecessTime);
            Assert.Equal(0, user("alice").sessionTime);
            Assert.Equal(30, user("bob").RecessTime);
            Assert.Equal(5, user("bob").sessionTime);
        }

        [Fact]
        public void ScreensaverPausesTheCountAndResumesItOnlyWhenNotPasswordProtected()
        {
            // The SID names the HKEY_USERS key that holds the user's screensaver settings.
            const string sid = "S-1-5-21-1000";
            configure("alice", 120, 60, 15);
            setSessions("3 alice\n");
            stampLastRunningTime(DateTime.Now);
            start();
            RegistryKey desktop = Registry.Users.CreateSubKey(sid + @"\Control Panel\Desktop");

            control("screensaver on alice " + sid);
            waitFor(() => !user("alice").ifCountUsage);
            Assert.False(user("alice").ifCountUsage);

            // With ScreenSaverIsSecure set to "1", dismissing the screensaver leaves counting off
            // and logs that it is password protected.
            desktop.SetValue("ScreenSaverIsSecure", "1");
            control("screensaver off alice " + sid);
            waitFor(() => logged().Contains("Screensaver is password protected"));
            Assert.False(user("alice").ifCountUsage);

            // With "0", dismissing the screensaver turns counting back on.
            desktop.SetValue("ScreenSaverIsSecure", "0");
            control("screensaver off alice " + sid);
            waitFor(() => user("alice").ifCountUsage);
            Assert.True(user("alice").ifCountUsage);
        }

        [Fact]
        public void Command129LeavesTheLimitWhenTheRequestFilesOwnerIsNotConfirmed()
        {
            const string request = @"c:\windows\temp\targetuser.txt";
            configure("alice", 120, 60, 15);
            start();
            // The request names the user and then the new limit in minutes. Its owner is not
            // confirmed, so the limit stays at 120 and a failure is logged.
            File.WriteAllText(request, "alice\n30\n");
            try
            {
                control("command 129");
            }
            finally
            {
                // Deleted in finally so that no later test finds a leftover request.
                File.Delete(request);
            }

            Assert.Equal(120, user("alice").actualDailyUsageLimit);
            Assert.Contains("Failed to set new daily usage limit", logged());
        }

        [Fact]
        public void ShutdownAndStopSaveEachUsersUsage()
        {
            configure("alice", 120, 60, 15);
            configure("bob", 120, 60, 15);
            start();

            user("alice").dailyUsage = 7;
            // Shutdown saves each user's daily usage and stamps the last running time.
            control("shutdown");
            Assert.Equal(7, saved("alice", "dailyUsage"));
            Assert.InRange(lastRunningTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);

            user("bob").sessionTime = 9;
            // Stop saves session usage and stops the timer.
            control("stop");
            Assert.Equal(9, saved("bob", "sessionUsage"));
            Assert.False(timerEnabled);
        }

        [Fact]
        public void PauseStopsTheTicksAndContinueRestartsThem()
        {
            configure("alice", 120, 60, 15);
            start();

            control("pause");
            Assert.False(timerEnabled);
            control("continue");
            Assert.True(timerEnabled);
        }
    }
}
