/*
 * Checks that a tick merges changes made while the service runs into its user list and the
 * registry. WriteUserInfo with false stores carol and new limits for alice. A Pending entry whose
 * FullName is "ToBeRemoved" drops bob and dave. After the merge, the Pending key is gone, and
 * PopulateUserInfo reads back the merged limits.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace LogonTimerService.Tests
{
    public class UserInfoTests : ServiceTest
    {
        [Fact]
        public void TickMergesPendingUsersAndALaterLoadGivesThemBack()
        {
            configure("alice", 120, 60, 15);
            configure("bob", 120, 60, 15);
            // Added from Pending at start, so it has no key under Current when it is removed.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor\Pending\dave").SetValue("FullName", "Dave");
            start();
            // This marks dave, who has no key under Current, for removal.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor\Pending\dave").SetValue("FullName", "ToBeRemoved");

            MyUser.WriteUserInfo(new List<MyUser> { new MyUser("carol", 90, 30, 20, "Carol"), new MyUser("alice", 100, 50, 25, "Alice") }, false);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor\Pending\bob").SetValue("FullName", "ToBeRemoved");
            tick();

            // Carol is added and bob and dave are removed, leaving only alice and carol.
            Assert.Equal(new[] { "alice", "carol" }, users.Select(u => u.id).OrderBy(id => id));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LogonMonitor\Pending"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LogonMonitor\Current\bob"));

            // Reading straight from the registry, apart from the running service, shows that the
            // merged limits were saved.
            List<MyUser> loaded = MyUser.PopulateUserInfo();
            MyUser alice = MyUser.getUser("alice", loaded);
            MyUser carol = MyUser.getUser("carol", loaded);
            Assert.Equal(new[] { 100, 50, 25 }, new[] { alice.dailyUsageLimit, alice.sessionTimeLimit, alice.minRecessTime });
            Assert.Equal(new[] { 90, 30, 20 }, new[] { carol.dailyUsageLimit, carol.sessionTimeLimit, carol.minRecessTime });
        }
    }
}
