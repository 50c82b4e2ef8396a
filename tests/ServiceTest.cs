using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogonTimerService.Tests
{
    /// <summary>
    /// Runs the service as Program.Main creates it, through the service control manager stand-in,
    /// with a Mono registry, event log and Terminal Services session file of the test run's own.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "LogonTimerTests-" + Guid.NewGuid());
        private static readonly string sessionsFile = Path.Combine(folder, "sessions.txt");
        private static readonly string terminalFile = Path.Combine(folder, "terminal.txt");
        private static FileStream terminal;

        [DllImport("libc")]
        private static extern int dup2(int oldFd, int newFd);

        static ServiceTest()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog"));
            Environment.SetEnvironmentVariable("WTS_SESSIONS_FILE", sessionsFile);
            // The Terminal Services stand-in prints on standard output, which goes to a file here.
            terminal = new FileStream(terminalFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            dup2(terminal.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
        }

        protected ServiceBase service;
        private long terminalStart;
        private int logStart;

        protected ServiceTest()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LogonMonitor", false);
            File.WriteAllText(sessionsFile, "");
            terminalStart = new FileInfo(terminalFile).Length;
            logStart = logEntries().Length;
        }

        public void Dispose()
        {
            if (service != null)
                control("stop");
        }

        protected static void configure(string user, int dailyLimit, int sessionLimit, int minRecessTime)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor\Current\" + user))
            {
                key.SetValue("dailyLimit", dailyLimit);
                key.SetValue("sessionLimit", sessionLimit);
                key.SetValue("minRecessTime", minRecessTime);
                key.SetValue("FullName", user);
            }
        }

        protected static int saved(string user, string valueName)
        {
            return (int)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LogonMonitor\Current\" + user).GetValue(valueName);
        }

        protected static void setSessions(string lines)
        {
            File.WriteAllText(sessionsFile, lines);
        }

        protected static void stampLastRunningTime(DateTime time)
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor").SetValue("lastSysOffTime", time.ToString("yyyy MMM dd - HH:mm:ss"));
        }

        protected static DateTime lastRunningTime()
        {
            string time = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LogonMonitor").GetValue("lastSysOffTime");
            return DateTime.ParseExact(time, "yyyy MMM dd - HH:mm:ss", null);
        }

        protected void start()
        {
            service = ServiceControlManager.Program.Load(typeof(MyUser).Assembly.Location);
            control("start");
        }

        protected string control(string line)
        {
            return ServiceControlManager.Program.Control(service, line);
        }

        private object field(string name)
        {
            return service.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        protected List<MyUser> users
        {
            get { return (List<MyUser>)field("users"); }
        }

        protected MyUser user(string id)
        {
            return MyUser.getUser(id, users);
        }

        protected bool timerEnabled
        {
            get { return ((System.Timers.Timer)field("timer1")).Enabled; }
        }

        /// <summary>
        /// One minute tick, as the one-shot timer raises it.
        /// </summary>
        protected void tick()
        {
            ((System.Timers.Timer)field("timer1")).Enabled = false;
            service.GetType().GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { field("timer1"), null });
        }

        /// <summary>
        /// What the Terminal Services stand-in printed since the test began.
        /// </summary>
        protected string terminalOutput()
        {
            using (var stream = new FileStream(terminalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(terminalStart, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static string[] logEntries()
        {
            if (!EventLog.Exists("Application"))
                return new string[0];
            return new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        /// <summary>
        /// Puts a folder where Mono writes the Application log's next entry, so that writing it
        /// fails as on a locked file. Gives the folder, for the test to delete.
        /// </summary>
        protected static string blockEventLog()
        {
            string log = Path.Combine(folder, "eventlog", "Application");
            string next = Path.Combine(log, (Directory.GetFiles(log, "*.log").Length + 1) + ".log");
            Directory.CreateDirectory(next);
            return next;
        }

        /// <summary>
        /// The Application log's messages since the test began.
        /// </summary>
        protected string logged()
        {
            return string.Join("\n", logEntries().Skip(logStart));
        }

        /// <summary>
        /// Waits up to ten seconds for what the service does on an event log entry. Mono cannot
        /// read an entry that is still being written, so a condition that reads the log may throw
        /// and is asked again.
        /// </summary>
        protected static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (NullReferenceException)
                {
                }
                Thread.Sleep(100);
            }
        }
    }
}
