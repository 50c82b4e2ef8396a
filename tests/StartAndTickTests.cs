/*
 * Checks what the service does at start and on each one-minute tick. tick() disables the timer as
 * the one-shot timer would and then calls OnTimedEvent directly, so each call counts as exactly
 * one minute. The tests cover who is counted, warnings and locking at the session limit, the
 * saving of usage, recovery after a logging failure, the reset at midnight, and the counting of
 * recess.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LogonTimerService.Tests
{
    public class StartAndTickTests : ServiceTest
    {
        [Fact]
        public void StartCountsOnlyUsersWithAnActiveSession()
        {
            // Only alice has a session listed, so bob stays uncounted with session id -1.
            configure("alice", 120, 60, 15);
            configure("bob", 120, 60, 15);
            setSessions("3 alice\n");
            start();

            Assert.True(user("alice").ifCountUsage);
            Assert.Equal(3, user("alice").sessionID);
            Assert.False(user("bob").ifCountUsage);
            Assert.Equal(-1, user("bob").sessionID);
            Assert.True(timerEnabled);
        }

        [Fact]
        public void StartWithNoUsersLeavesTheTimerStopped()
        {
            // With no users configured, start leaves the list empty and never arms the timer.
            start();

            Assert.Empty(users);
            Assert.False(timerEnabled);
        }

        [Fact]
        public void TickWarnsThenLocksCountedUserAtSessionLimitAndSavesUsage()
        {
            // The session limit is 4 minutes. The first tick warns, and the fourth tick brings the
            // session time to 4, which disconnects session 3, logs reason code 6 and saves 4 for
            // both usages.
            configure("alice", 120, 4, 15);
            setSessions("3 alice\n");
            stampLastRunningTime(DateTime.Now);
            start();

            tick();
            Assert.Contains("WTSSendMessage: session 3, title \"Warning\", message \"You have been using computer for a while", terminalOutput());
            tick();
            tick();
            Assert.DoesNotContain("WTSDisconnectSession", terminalOutput());
            tick();
            Assert.Contains("WTSDisconnectSession: session 3", terminalOutput());
            Assert.Contains("Locking session. Reason code: 6", logged());
            Assert.Equal(4, saved("alice", "sessionUsage"));
            Assert.Equal(4, saved("alice", "dailyUsage"));
            Assert.True(timerEnabled);
        }

        [Fact]
        public void TickRearmsTheTimerWhenWritingTheEventLogFails()
        {
            // With a 1-minute limit, the first tick writes the log. blockEventLog makes that write
            // fail, and reflection surfaces the failure as TargetInvocationException.
            configure("alice", 120, 1, 15);
            setSessions("3 alice\n");
            stampLastRunningTime(DateTime.Now);
            start();

            string blocked = blockEventLog();
            try
            {
                Assert.Throws<TargetInvocationException>(() => tick());
            }
            finally
            {
                // The folder is removed in finally so that later entries can be written.
                Directory.Delete(blocked);
            }
            Assert.True(timerEnabled);
        }

        [Fact]
        public void TickRestartsTheDailyUsageOnceForASessionThatRunsPastMidnight()
        {
            configure("alice", 3000, 3000, 15);
            setSessions("3 alice\n");
            stampLastRunningTime(DateTime.Now);
            start();
            // More minutes than any day has since midnight.
            user("alice").sessionTime = 1500;
            // 1500 minutes exceeds the 1440 minutes a day can have since midnight. The first tick
            // therefore resets daily usage to 0, and the second tick counts normally to 1, showing
            // that the reset happens once.
            user("alice").dailyUsage = 1500;

            tick();
            Assert.Equal(0, user("alice").dailyUsage);
            tick();
            Assert.Equal(1, user("alice").dailyUsage);
        }

        [Fact]
        public void TickCountsIdleUsersRecessUntilItClearsTheSessionTime()
        {
            // Bob has no session, so each tick counts as recess. After two ticks, recess is 2 and
            // session time stays at 20. The third tick reaches the minimum of 3 and clears the
            // session time.
            configure("bob", 120, 60, 3);
            stampLastRunningTime(DateTime.Now);
            start();
            user("bob").sessionTime = 20;

            tick();
            tick();
            Assert.Equal(2, user("bob").RecessTime);
            Assert.Equal(20, user("bob").sessionTime);
            tick();
            Assert.Equal(0, user("bob").sessionTime);
        }
    }
}
