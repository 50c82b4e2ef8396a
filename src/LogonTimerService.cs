/*
 * Runs a Windows service that meters each supervised user's computer time in minutes and calls
 * lockSession when a per-session or daily limit is reached. Start-up loads the user list, adds the
 * time since the last saved registry timestamp as recess, and starts a one-minute timer. Each tick
 * adds usage for counting users or recess for idle ones, saves the list and refreshes that
 * timestamp. Session changes and screensaver events read from the Security log switch a user's
 * counting flag: lock, logoff and disconnect stop it, while logon, unlock, connect and a dismissed
 * unsecured screensaver go through authorizeUser, which either resumes counting or locks the
 * session. Suspend and shutdown save the timestamp so the next resume or start can credit the off
 * time as recess, and custom command 129 raises one user's limit for the day from an
 * administrator-owned file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using ServiceStatusEnum = System.ServiceProcess.ServiceControllerStatus;
using System.IO;
using System.Threading;
using System.Security.Principal;


namespace LogonTimerService
{
    public partial class LogonTimerService : ServiceBase
    {
        /// <summary>
        /// These values are written as event-log entry ids and passed to lockSession as reason
        /// codes. START is 1 and each later member counts up by one, so EXCEED_SESSIONLIMIT is 6
        /// and EXCEED_DAILYLIMIT is 7, the numbers shown in the warning messages.
        /// </summary>
        public enum EVENTID
        {
            START = 1,
            STOP,
            SUSPEND,
            RESUME,
            TICKER,
            EXCEED_SESSIONLIMIT,
            EXCEED_DAILYLIMIT,
            RECCESS_TIME_TOO_SHORT,
            USER_FOUND,
            USER_NOTFOUND,
            SESSIONCHANGE,
            POWERSTATUSCHANGE,
            SCREENSAVER,
            DAILYUSAGE_INCREASED,
        }

        /// <summary>
        /// Fires once per minute with AutoReset off; OnTimedEvent re-arms it, while pause, suspend
        /// and stop halt it.
        /// </summary>
        System.Timers.Timer timer1;
        /// <summary>
        /// Null until ServiceWorkerThread first loads it. It is then shared by the timer, session,
        /// power, screensaver and custom-command handlers, and OnStop empties it.
        /// </summary>
        List<MyUser> users;

        /// <summary>
        /// Save the time needed to be perserved across power cycle in registry
        /// </summary>
        private Boolean saveLastRunningTime()
        {
            RegistryKey localMachineKey;
            try
            {
                // Stores local wall-clock time as text under HKLM. The format string must stay
                // identical to the one getLastRunningTime parses, and both use the current culture
                // for the month name. It is called every tick and on suspend, resume and shutdown,
                // so the stored time trails the machine's last running minute by about one tick.
                localMachineKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LogonMonitor");
                localMachineKey.SetValue("lastSysOffTime", DateTime.Now.ToString("yyyy MMM dd - HH:mm:ss"), RegistryValueKind.String);
                localMachineKey.Close();
                
                return true;
            }

            catch
            {
                // Any failure, including lacking rights to HKLM, is logged and turned into false
                // instead of an exception, so a tick is not interrupted.
                EventLog.WriteEntry("LogonTimer", "Failed to open registry software\\LogonMonitor");
                return false;
            }
        }


        /// <summary>
        /// Returns when the machine was last known to be running; initializeUsersUsages uses it to
        /// measure off time.
        /// </summary>
        private DateTime getLastRunningTime()
        {
            // The fallback is midnight two days ago, so a missing or unreadable value yields a gap
            // of at least 2880 minutes. That pushes RecessTime above 1440, which makes
            // authorizeUser treat the next authorization as a new day.
            DateTime time = DateTime.Today - TimeSpan.FromDays(2d);

            try
            {
                RegistryKey localMachineKey;
                // If the subkey does not exist, OpenSubKey returns null and the next line throws;
                // the catch then returns the fallback.
                localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\LogonMonitor");
                String timeinString = (string)localMachineKey.GetValue("lastSysOffTime", time.ToString("yyyy MMM dd - HH:mm:ss"));

                // ParseExact throws on a string written under a different culture's month names,
                // which also leads to the fallback.
                time = DateTime.ParseExact(timeinString, "yyyy MMM dd - HH:mm:ss", null);

            }

            catch
            {
                EventLog.WriteEntry("LogonTimer", "Failed to open registry software\\LogonMonitor");

            }

            return time;
        }
    

        /// <summary>
        /// Finds the account behind a session by scanning every process on the machine. It returns
        /// the first owner of the form DOMAIN\name whose domain part is not NT AUTHORITY, so
        /// system-run processes in the session are passed over, or null when none qualifies.
        /// </summary>
        public static string getOwnerNameFromSessionID(int sessionId)
        {
            string ownerName;
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.SessionId == sessionId)
                {
                    try
                    {
                        // Reading Handle or the owner can throw for processes the service cannot
                        // open; those processes are skipped.
                        ownerName = Process2user.processHandle_2_OwnerName(p.Handle); 
                    }
                    catch (Exception  e)
                    {
                        continue;
                    }
                    if (ownerName != null)
                    {
                        // The backslash test guarantees that callers can take Split('\\')[1].
                        if (ownerName.Contains('\\') && !ownerName.Split('\\')[0].Equals("NT AUTHORITY"))
                            return ownerName;
                    }

                }
            }
            return null;
        }

  
        /// <summary>
        /// Decides whether a user may resume counting. Along the way it can reset the day's usage
        /// and the session time, and on refusal it calls lockSession with the reason. MyUser is a
        /// reference type (it is assigned null and mutated inside foreach elsewhere), so these
        /// changes reach the shared list entry.
        /// </summary>
        private void authorizeUser(ref MyUser u, ref String msg)
        {
            
            // Starts as granted; each failed check below clears it.
            u.ifCountUsage = true;
            int reasonCode = 0;
            
            msg += "\r\n Authorizing user: " + u.id;
            msg += "\r\n\tTime of Day in minutes: " + (int)DateTime.Now.TimeOfDay.TotalMinutes;

            /*Resetting for a new day */
            if (DateTime.Now.TimeOfDay < TimeSpan.FromMinutes(u.RecessTime) || u.RecessTime > 1440)
            {
                // A new day is assumed when the user has been idle longer than the minutes since
                // midnight, or for more than 1440 minutes. Example: at 07:30 (450 minutes) with
                // RecessTime 600, idle began at 21:30 the day before, so usage restarts at zero
                // and any limit raised by command 129 returns to dailyUsageLimit.
                msg += "\r\n\tIt's a new day.";
                u.dailyUsage = 0;
                u.actualDailyUsageLimit = u.dailyUsageLimit;
            }

            else
            {
                msg += "\r\n\tSame day: yes";
            }


            // This is checked before the session test; if both fail, the session reason code below
            // overwrites this one.
            if (u.dailyUsage >= u.actualDailyUsageLimit)
            {
                reasonCode = (int)EVENTID.EXCEED_DAILYLIMIT;
                msg += "\r\nDaily limit exceeded";
                u.ifCountUsage = false;
            }

                

            //authorize if recess time is much larger than usuage session limit
            if (u.RecessTime >= u.minRecessTime)
            {
                // Enough idle time resets the session; if RecessTime is too short, an exhausted
                // session stays refused. Example with minRecessTime 30 and sessionTimeLimit 45:
                // after 45 minutes of use and a 10-minute break the unlock is refused, but after a
                // 30-minute break it is granted with sessionTime 0.
                u.sessionTime = 0;
            }

            //don't grant permission if usuaged session is greater than session limit
            else if (u.sessionTime >= u.sessionTimeLimit)
            {
                reasonCode = (int)EVENTID.RECCESS_TIME_TOO_SHORT;
                msg += "\r\nSession limit exceeded";
                u.ifCountUsage = false;
            }

                

            msg += "\r\n\tPermission Granted? " + u.ifCountUsage.ToString();

            //Authorize 
            if (u.ifCountUsage == true)
            {
                msg += "\r\n\tRecessTime reset to zero";
                // Recess is zeroed only on a grant, so a refused user's break keeps accumulating
                // in OnTimedEvent toward minRecessTime.
                u.RecessTime = 0;
                return;
            }

            //Locks screen;
            msg += "\r\n\tLocking screen";
            // Reached only on refusal. ifCountUsage stays false, so ticks count recess instead of
            // usage.
            u.lockSession(reasonCode);
        }

        public LogonTimerService()
        {
            InitializeComponent();

            timer1 = new System.Timers.Timer();
            // AutoReset off pairs with the re-arm in OnTimedEvent's finally block.
            timer1.AutoReset = false;
            //Need to set after initialized main component (include label)
            timer1.SynchronizingObject = this.SyncAnchor;
            // Each counted tick adds one to sessionTime and dailyUsage, so all limits and recess
            // values are in minutes.
            timer1.Interval = 60000; // tick every min
            timer1.Elapsed += new ElapsedEventHandler(OnTimedEvent);
        }


        /// <summary>
        /// Event that saves timers in session info file and updates labels in fomr control accodingly 
        /// </summary>
        /// <param name="source">The timer that raised the event</param>
        /// <param name="e">Elapsed event data</param>
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // debugMsg collects every user's state after the tick for the periodic log entry.
            string debugMsg = "Timer Tick  - Entering state";

            try
            {
                // Each user is handled on its own: counting users gain a minute of usage, and the
                // rest gain a minute of recess.
                foreach (var item in users)
                {
                    //Only counts users that are still active (i.e, not logged out).
                    if (item.ifCountUsage)
                    {
                        item.sessionTime++;
                        item.dailyUsage++;

                        // With minRecessTime 0 the counters wrap instead of reaching the limit.
                        // With sessionTimeLimit 60, a sessionTime of 60 becomes 0, so the lock
                        // conditions below are not met for that user.
                        if (item.minRecessTime == 0)
                        {
                            item.sessionTime %= item.sessionTimeLimit;
                            item.dailyUsage %= item.actualDailyUsageLimit;
                        }


                        // The daily and session checks are independent, so one tick can call
                        // lockSession twice with different codes.
                        if (item.dailyUsage >= item.actualDailyUsageLimit)
                        {
                            item.lockSession((int)EVENTID.EXCEED_DAILYLIMIT);
                        }

                        if (item.sessionTime >= item.sessionTimeLimit)
                        {
                            item.lockSession((int)EVENTID.EXCEED_SESSIONLIMIT);
                        }
                        //Three minutes before session or daily limit exceeds
                        else if (item.sessionTimeLimit - item.sessionTime == 3 || item.actualDailyUsageLimit - item.dailyUsage == 3)
                        {
                            // Reached when either limit is exactly three minutes away and the
                            // session limit was not hit this tick, for example sessionTimeLimit 45
                            // with sessionTime 42.
                            item.showMessage("Warning", "You have been using computer for a while, why don't you save your work and take a break?");
                        }

                        //One minutes before session limit exceeds
                        else
                        {
                            // The one-minute warnings run only when neither the session lock nor
                            // the three-minute case applied. Each limit gets its own message
                            // naming its reason code.
                            if (item.sessionTimeLimit - item.sessionTime == 1)
                            {
                                item.showMessage("Warning", "Your session will be lock. Reason code: " + ((int)EVENTID.EXCEED_SESSIONLIMIT).ToString() + MyUser.strReason);
                            }

                            //One minutes before daily limit exceeds.
                            if (item.actualDailyUsageLimit - item.dailyUsage == 1)
                            {
                                item.showMessage("Warning", "Your session will be lock. Reason code: " + ((int)EVENTID.EXCEED_DAILYLIMIT).ToString() + MyUser.strReason);
                            }
                        }  
                    }
                
                    else
                    {
                        //If this though is not for resetting the time, then user will be able to reset timer but avoid timeout by simply
                        //lcok and unlock his computer in a short period of time.
             
                        item.RecessTime++;
                        // Idle minutes reset the session after minRecessTime minutes, or after
                        // more than 10 when minRecessTime is 0. dailyUsage is left as it is.
                        if (item.minRecessTime == 0)
                        {
                            if (item.RecessTime > 10)
                            {
                                item.sessionTime = 0;
                            }
                        }

                        else if (item.RecessTime >= item.minRecessTime)
                        {
                            item.sessionTime = 0;
                        
                        }
                    }            

                    // A session longer than the minutes since midnight started before midnight. At
                    // 00:20 with sessionTime 45, daily usage restarts at zero, once: usage counted
                    // since then stays below the minutes since midnight. This runs for idle users
                    // too.
                    if (item.sessionTime > DateTime.Now.TimeOfDay.TotalMinutes && item.dailyUsage > DateTime.Now.TimeOfDay.TotalMinutes)
                    {
                        item.dailyUsage = 0;
                    }
                }

                // The list and then the timestamp are saved each minute, so a later start or
                // resume measures off time from the last tick.
                MyUser.WriteUserInfo(users, true);
                saveLastRunningTime();
                foreach (var item in users)
                {
                    debugMsg += "\r\n" + item.ToString();
                }

                // The state is logged only on ticks that fall in a minute divisible by three, such
                // as 10:03 or 10:06.
                if (DateTime.Now.Minute % 3 == 0)
                {
                    EventLog.WriteEntry("LogonTimer", debugMsg, EventLogEntryType.Information, (int)EVENTID.TICKER);
                }
            }
            finally
            {
                // AutoReset is false, so the timer is re-armed only here, after the tick's work is
                // done or has thrown. Ticks never overlap.
                timer1.Enabled = true;
            }
        }


        /// <summary>
        /// Runs the same start-up routine as OnStart. ServiceWorkerThread does nothing once a list
        /// is loaded, so repeat calls have no effect.
        /// </summary>
        private void serviceStatusCheckPoint(object source, System.Timers.ElapsedEventArgs e)
        {
            ServiceWorkerThread();
        }

        protected override void OnStart(string[] args)
        {
            string appversion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            EventLog.WriteEntry("LogonTimer", "Starting service " + appversion + "...\nAdded starter timer", EventLogEntryType.Information, (int)EVENTID.START);

            // Start-up runs on the thread handling the start request, so OnStart returns only
            // after the list is loaded and the timer is started.
            ServiceWorkerThread();
        }

      
        /// <summary>
        /// Worker thread to run after start is called. creates user info list and starts main timer
        /// </summary>
        private void ServiceWorkerThread()
        {
            string displaymsg = "initialize....";
            try
            {
                // Loading happens once. After the first call users is non-null even when it is
                // empty, so later calls do nothing and an empty list leaves the timer stopped.
                if (users == null)
                {
                    users = MyUser.PopulateUserInfo();
                    displaymsg += "\nusers list populated. user count is " + users.Count;
                    
                    /* Only hook up and start timers when there is at least one supervised user */
                    if (users.Count != 0)
                    {
                        // Time since the last saved timestamp is credited as recess before any
                        // authorization, so a user returning after a long power-off gets a reset
                        // session.
                        initializeUsersUsages(ref displaymsg);

                        List<userSession_ID_pair> activeSessions = RDSessionEnumerator.ListActiveUsers();
                        // User ids compare case-insensitively here, unlike in OnSessionChange. A
                        // user already logged on at start is re-authorized with the session id
                        // found, which can lock the session at once if the limits are already used
                        // up.
                        for (int j = 0; j < users.Count; j++)
                        {
                            foreach (var sessionPair in activeSessions)
                            {
                                // if current user has an active session, but its counting flag is false
                                if (sessionPair.userID.Equals(users[j].id, StringComparison.OrdinalIgnoreCase) && users[j].ifCountUsage == false)
                                {
                                    MyUser cur_u = users[j];
                                    displaymsg += "\n [!!!] " + users[j].id + "'s flag is not set but it has an active session. Re-authorizing user ...";
                                    users[j].sessionID = sessionPair.sessionID;
                                    authorizeUser(ref cur_u, ref displaymsg);
                                }                            
                            }
                        }

                        /* Start the main timer */
                        timer1.Start();
                        displaymsg += "\nMain timer started";
                    }
                    else
                    {
                        displaymsg += "\nuser count is zero. do nothing";
                    }

                }
            }
            catch (Exception exc)
            {
                // On failure, this warning carries the progress recorded so far; the information
                // entry below is written in both cases, and the timer may not have been started.
                EventLog.WriteEntry("LogonTimer", "Exception during service start\nStatus is: " + displaymsg + "\nError Msg is:" + exc.Message, EventLogEntryType.Warning, (int)EVENTID.START);
            }



         	EventLog.WriteEntry("LogonTimer", displaymsg, EventLogEntryType.Information, (int)EVENTID.START);
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry("LogonTimer", "Stopping service...", EventLogEntryType.Information, (int)EVENTID.STOP);
            // The list is saved before it is cleared, since afterwards the list written would be
            // empty. The cleared list also makes OnSessionChange and OnPowerEvent return early.
            MyUser.WriteUserInfo(users, true);
            users.Clear();
            timer1.Stop();

            base.OnStop();
        }

        protected override void OnShutdown()
        {
            EventLog.WriteEntry("LogonTimer", "System shutting down, record user data and SysOffTime", EventLogEntryType.Information, (int)EVENTID.STOP);
            // Both the list and the timestamp are saved so that the next start's
            // initializeUsersUsages measures the off time from this shutdown.
            MyUser.WriteUserInfo(users, true);
            saveLastRunningTime();
        	base.OnShutdown();
        }

        protected override void OnPause()
        {
            // Pausing only stops ticks; session and screensaver handlers still change counting
            // flags while the service is paused.
            timer1.Stop();
            base.OnPause();
        }

        protected override void OnContinue()
        {
      
            // Ticks resume; minutes spent paused were counted neither as usage nor as recess.
            timer1.Start();
            base.OnContinue();
        
        }

        /// <summary>
        /// Event softlocks, hardlocks and toggles timer on and off
        /// </summary>
        /// <param name="changeDescription">Indicates what action took place for a session. Enum.</param>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Returns without calling the base method when no users are supervised, including
            // after OnStop has cleared the list.
            if (users.Count == 0) return;
            string displayMsg = "SessionChnage - Entering Status\r\n";
            displayMsg += changeDescription.Reason.ToString();
            MyUser u = null;

            
            //Try to find a user corresponding to the session id in the Event log messages.
            foreach (var item in users)
            {
                displayMsg += "\r\n" + item.ToString();
                // The loop keeps going after a match, so if two entries share a session id the
                // last one wins.
                if (item.sessionID == changeDescription.SessionId)
                {
                    displayMsg += "   >>>> matched! <<<<";
                    u = item;
                }
            }


            // With no session-id match, the owner is looked up from processes; this covers a first
            // logon and an id reset to -1 after logoff.
            if (u == null)
            {
                string id_owner_of_changedsession = getOwnerNameFromSessionID(changeDescription.SessionId);
                if (id_owner_of_changedsession != null)
                {
                    displayMsg += "\r\nID for this session change is " + id_owner_of_changedsession;
                }
                else
                {
                    base.OnSessionChange(changeDescription);
                    return;
                }


                // The name after the backslash is lower-cased and compared with Equals, so only
                // ids stored in lower case match here.
                string userName = id_owner_of_changedsession.Split('\\')[1].ToLower();
                
                bool isUserInList = false;
                foreach (var item in users)
                {
                    if (item.id.Equals(userName))
                    {
                        isUserInList = true;
                        item.sessionID = changeDescription.SessionId;
                        u = item;
                        displayMsg += "\r\nuser.sessionID set to: " + item.sessionID;
                    }
                }

                if (isUserInList == false)
                {
                    displayMsg += "\r\n" + userName + " is not in supervised list, return OnSessionChange";
                    EventLog.WriteEntry("LogonTimer", displayMsg, EventLogEntryType.Information, (int)EVENTID.SESSIONCHANGE);
                    base.OnSessionChange(changeDescription);
                    return;
                }

            }

            // Reasons not listed, such as remote-control changes, leave the flags alone but are
            // still logged.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.RemoteConnect:
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:

                    // Any of these reasons re-runs authorization, which can lock the session
                    // immediately.
                    authorizeUser(ref u, ref displayMsg);
                    break;

                case SessionChangeReason.ConsoleDisconnect:
                case SessionChangeReason.RemoteDisconnect:

                case SessionChangeReason.SessionLogoff:
                case SessionChangeReason.SessionLock:
                    displayMsg += "\r\n\tUser:  " + u.id + " \r\n\tTime" + DateTime.Now.ToLongTimeString() + " \r\nCounting Flag set to false";
                    // With the flag cleared, ticks count recess for this user.
                    u.ifCountUsage = false;

                    //If a supervised user terminate session then log off, a new session id will be assigned regardless
                    //of where he logs on or switches to. Neet to wait to retrieve a new ID again.
                    if (changeDescription.Reason.Equals(SessionChangeReason.SessionLogoff))
                    {
                        // -1 matches no real session id, so the next event for this user goes
                        // through the owner lookup above.
                        u.sessionID = -1;
                    }
                    break;
            }
            
            displayMsg += "\r\n SessionChange - Exiting status";

            foreach (var item in users)
            {
                displayMsg += "\r\n" + item.ToString();
            }

            EventLog.WriteEntry("LogonTimer", displayMsg, EventLogEntryType.Information, (int)EVENTID.SESSIONCHANGE);
            base.OnSessionChange(changeDescription);
        }


        /// <summary>
        /// Stops counting across sleep and credits the time asleep as recess on wake;
        /// battery-status changes and an empty list go straight to the base handler.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {

            //Do nothing if user info list is empty.
            if (users.Count == 0 || powerStatus == PowerBroadcastStatus.PowerStatusChange)
                return base.OnPowerEvent(powerStatus);

            string displayMsg = "Powerstatus Changed : " + powerStatus.ToString();
            
            foreach (var item in users)
            {
                displayMsg += "\r\n" + item.ToString();
            }

            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    // The timer is stopped first, so no tick runs between saving the timestamp and
                    // sleeping; the saved time marks the start of the gap measured on resume.
                    timer1.Stop();
                    this.saveLastRunningTime();
                    
                    break;
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                    // Example: saved at 21:00 and resumed at 21:40, so every user's RecessTime
                    // grows by 40; with minRecessTime 30, their sessionTime resets.
                    this.initializeUsersUsages(ref displayMsg);
                    // A wake brings both ResumeAutomatic and ResumeSuspend, so the gap is counted
                    // only once.
                    this.saveLastRunningTime();
                    
                    timer1.Start();
                    break;

                default:
                    // Other statuses change nothing but are still logged with the user states.
                    displayMsg += "\r\n\tNothing needs to be done for this type power status change";
                    break;


            }

            foreach (var item in users)
            {
                displayMsg += "\r\n" + item.ToString();
            }
            
            EventLog.WriteEntry("LogonTimer", displayMsg, EventLogEntryType.Information, (int)EVENTID.POWERSTATUSCHANGE);
            return base.OnPowerEvent(powerStatus);
        }


        /// <summary>
        /// Handles entries written to the Security log, as set in InitializeComponent, and reacts
        /// only to the two screensaver ids.
        /// </summary>
        private void eventLog1_EntryWritten(object sender, EntryWrittenEventArgs e)
        {

            // event ids:
            // unlocked: 4801
            // locked: 4800
            // screen saver disable: 4803
            // screen saver enable: 4802
            if (e.Entry.InstanceId == 4802 || e.Entry.InstanceId == 4803) // screen saver enable / disabled
            {
                string displayMsg = "";
                // This sentinel marks that no Account Name line was seen.
                string username = "~notfound~";
                string userSecID = "";

                if (e.Entry.InstanceId == 4802)
                {
                    displayMsg = "Screensaver invoke - Entering state\r\n";
                }
                else
                {
                    displayMsg = "Screensaver dismissed - Entering State";
                }

                foreach (var item in users)
                {
                    displayMsg += "\r\n" + item.ToString();
                }



                // The message is scanned line by line. A Security ID line seen before the first
                // Account Name line supplies the SID, and the first Account Name line ends the
                // scan. Split(':')[1] takes the text between the first colon and any second one.
                string[] parsedEventEntry = e.Entry.Message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in parsedEventEntry)
                {
                    if (item.Contains("Security ID"))
                    {
                        userSecID = item.Split(':')[1].Trim();
                    }

                    if (item.Contains("Account Name"))
                    {
                        username = item.Split(':')[1].Trim();
                        break;
                    }

                }


                if (username.Equals("~notfound~"))
                {
                    displayMsg += "\r\nA valid user name cannot be found in screensaver event!";
                }

                else
                {
                    int isSecure = -1;
                    // A null result means the account is not in the supervised list.
                    MyUser user = MyUser.getUser(username, users);
                    if (user == null)
                    {
                        displayMsg += "\r\nUser not in supervised list";
                    }
                    else
                    {
                        displayMsg += "\r\nMatched User: " + user.id;
                        // Starting the screensaver pauses counting only if it was running, so the
                        // user accrues recess while the screensaver shows.
                        if (e.Entry.InstanceId == 4802 && user.ifCountUsage == true)
                        {
                            user.ifCountUsage = false;
                            displayMsg += "\r\n User " + user.id + " timer paused";
                        }

                        if (e.Entry.InstanceId == 4803)
                        {
                            try
                            {
                                // Reads the user's own setting from HKEY_USERS under the SID
                                // parsed from the entry. When the key exists but lacks the value,
                                // the -1 default comes back, and a read failure leaves isSecure at
                                // -1; both defer to the unlock event.
                                string subkeyName = string.Format(@"{0}\{1}", userSecID, @"Control Panel\Desktop");
                                string key = @"HKEY_USERS\" + subkeyName;

                                string valueName = "ScreenSaverIsSecure";
                                var value = Registry.GetValue(key, valueName, -1);

                                isSecure = Convert.ToInt32(value);
                                displayMsg += "\r\nScreenSaverIsSecure:" + isSecure;
                            }
                            catch (Exception ex)
                            {
                                EventLog.WriteEntry("LogonTimer", "Failed to read screensaver configuration. Error: " + ex.Message, EventLogEntryType.Error, (int)EVENTID.SCREENSAVER);
                            }

                            // authorize if screensaver is unlocked and timer is stopped
                            // if screensaver is locked, the authorization will be done in unlock event
                            if (isSecure.Equals(0))
                            {
                                // A setting of 0, meaning no password on the screensaver,
                                // authorizes here; other values leave it to SessionUnlock in
                                // OnSessionChange.
                                authorizeUser(ref user, ref displayMsg);
                            }
                            else
                            {
                                displayMsg += "\r\nScreensaver is password protected, authorization will be handled by subsequent unlock event";
                            }
                        }
                    }
                }

                displayMsg += "\r\n Screensaver Exiting Status ";
                foreach (var item in users)
                {
                    displayMsg += "\r\n" + item.ToString();
                }

                EventLog.WriteEntry("LogonTimer", displayMsg, EventLogEntryType.Information, (int)EVENTID.SCREENSAVER);
            }
        }

        /// <summary>
        /// Reckon extra time that should be counted as used, after a suspend/resume
        /// </summary>
        private void initializeUsersUsages(ref String msg)
        {
            // The gap from the last saved run time to now, truncated to whole minutes, is added to
            // every user's recess whatever their counting flag.
            DateTime backBeforeSleep = getLastRunningTime();
            TimeSpan tspan = DateTime.Now - backBeforeSleep;
            int elipsedTime = (int)tspan.TotalMinutes;
            msg += "\r\n\trecorded suspend time: " + backBeforeSleep.ToString("yyyy MMM dd - HH:mm:ss");
            msg += "\r\n\tDuration between system off and back on: " + (int)(DateTime.Now - backBeforeSleep).TotalMinutes;

            foreach (var item in users)
            {
                item.RecessTime += elipsedTime;

                // The test is strictly greater, where authorizeUser uses >=. Example: RecessTime
                // 5, a gap of 25 and minRecessTime 30 give 30, so sessionTime is kept here; a
                // later authorizeUser sees 30 >= 30 and resets it.
                if (item.RecessTime > item.minRecessTime)
                {
                    item.sessionTime = 0;
                }
            }
        }

        protected override void OnCustomCommand(int command)
        {

            // Command 129 is the only one handled here; all others go to the base handler.
            if (command == 129)
            {
                try
                {
                    // The request file has a fixed path; when it is absent the command does
                    // nothing and logs nothing.
                    FileInfo fi = new FileInfo(@"c:\windows\temp\targetuser.txt");
                    if (fi.Exists)
                    {
                        string username;
                        int increment;
                        using (var fs = fi.OpenRead())
                        using (var tr = new StreamReader(fs))
                        {
                            // Ownership is checked on the already opened stream before any line is
                            // read, so the file checked is the one that is read.
                            if (!isOwnedByAdministrators(fs))
                            {
                                EventLog.WriteEntry("LogonTimer", "Ignored daily usage request file not owned by administrators or system", EventLogEntryType.Warning, (int)EVENTID.DAILYUSAGE_INCREASED);
                                return;
                            }

                            // The first line is the user name and the second an integer minute
                            // count. If getUser returns null, the access below throws, as does a
                            // non-numeric second line, and the catch logs a warning.
                            username = tr.ReadLine();
                            MyUser u = MyUser.getUser(username, users);

                            increment = Convert.ToInt32(tr.ReadLine());
                            // Only the day's working limit is raised; authorizeUser resets
                            // actualDailyUsageLimit to dailyUsageLimit at the next new day.
                            // Example: a limit of 120 and a second line of 30 give 150 for today,
                            // and a negative number lowers it.
                            u.actualDailyUsageLimit += increment;

                            EventLog.WriteEntry("LogonTimer", "user time changed to " + u.actualDailyUsageLimit, EventLogEntryType.Information, (int)EVENTID.DAILYUSAGE_INCREASED);
                        }
                    }

                }

                catch
                {
                    EventLog.WriteEntry("LogonTimer", @"Failed to set new daily usage limit", EventLogEntryType.Warning, (int)EVENTID.DAILYUSAGE_INCREASED);
                }
            }
            else
            {
                base.OnCustomCommand(command);
            }


        }

        /// <summary>
        /// True only when the file's owner SID is BUILTIN\Administrators or LocalSystem; a file
        /// owned by an individual administrator account does not pass.
        /// </summary>
        private static bool isOwnedByAdministrators(FileStream fs)
        {
            var owner = fs.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return owner != null &&
                (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || owner.IsWellKnown(WellKnownSidType.LocalSystemSid));
        }

    }

}
