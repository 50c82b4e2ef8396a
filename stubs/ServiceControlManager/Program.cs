/*
 * Stand-in for the Windows service control manager and security audit, for running LogonTimer
 * under Mono on Linux. Given the service's exe, it runs the exe's Program.Main, takes the service
 * that Main hands to ServiceBase.Run, starts it and passes it one control line a line from
 * standard input:
 *   stop | pause | continue | shutdown | session <SessionChangeReason> <session id>
 *   power <PowerBroadcastStatus> | command <number> | screensaver on|off <account> <SID>
 * screensaver writes the Security log entry 4802 (on) or 4803 (off). End of input stops the
 * service.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace ServiceControlManager
{
    public static class Program
    {
        private static ServiceBase[] servicesToRun;

        private static void runService(ServiceBase[] services)
        {
            servicesToRun = services;
        }

        /// <summary>
        /// Runs the exe's entry point with ServiceBase.Run handing its services here, and returns
        /// the first one.
        /// </summary>
        public static ServiceBase Load(string exePath)
        {
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo handler = typeof(Program).GetMethod("runService", BindingFlags.NonPublic | BindingFlags.Static);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, handler));
            Assembly.LoadFrom(exePath).EntryPoint.Invoke(null, null);
            return servicesToRun[0];
        }

        /// <summary>
        /// Passes one control line to the service and returns what came back.
        /// </summary>
        public static string Control(ServiceBase service, string line)
        {
            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "start":
                        return call(service, "OnStart", new object[] { new string[0] });
                    case "stop":
                        return call(service, "OnStop");
                    case "pause":
                        return call(service, "OnPause");
                    case "continue":
                        return call(service, "OnContinue");
                    case "shutdown":
                        return call(service, "OnShutdown");
                    case "session":
                        ConstructorInfo description = typeof(SessionChangeDescription).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance,
                            null, new Type[] { typeof(SessionChangeReason), typeof(int) }, null);
                        return call(service, "OnSessionChange", description.Invoke(new object[] {
                            Enum.Parse(typeof(SessionChangeReason), words[1], true), int.Parse(words[2]) }));
                    case "power":
                        return call(service, "OnPowerEvent", Enum.Parse(typeof(PowerBroadcastStatus), words[1], true));
                    case "command":
                        return call(service, "OnCustomCommand", int.Parse(words[1]));
                    case "screensaver":
                        return writeScreensaverEntry(words[1] == "on" ? 4802 : 4803, words[2], words[3]);
                }
            }
            catch
            {
                // A missing word, a number or a name that does not parse.
            }
            return "unknown control line: " + line;
        }

        private static string call(ServiceBase service, string method, params object[] args)
        {
            try
            {
                object result = typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
                return method + (result == null ? " done" : " returned " + result);
            }
            catch (TargetInvocationException e)
            {
                return method + " failed: " + e.InnerException;
            }
        }

        /// <summary>
        /// Writes a screensaver audit entry to the Security log, with the lines Windows gives it.
        /// </summary>
        private static string writeScreensaverEntry(int eventId, string account, string sid)
        {
            const string source = "Microsoft-Windows-Security-Auditing";
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Security");
            string message = (eventId == 4802 ? "The screen saver was invoked." : "The screen saver was dismissed.") +
                "\r\n\r\nSubject:\r\n\tSecurity ID:\t\t" + sid + "\r\n\tAccount Name:\t\t" + account;
            EventLog.WriteEntry(source, message, EventLogEntryType.SuccessAudit, eventId);
            return "Security log entry " + eventId + " written for " + account;
        }

        static void Main(string[] args)
        {
            ServiceBase service = Load(args[0]);
            Console.WriteLine(Control(service, "start"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                Console.WriteLine(Control(service, line));
                // The service process ends after a stop or a shutdown.
                if (line == "stop" || line == "shutdown")
                    return;
            }
            Console.WriteLine(Control(service, "stop"));
        }
    }
}
