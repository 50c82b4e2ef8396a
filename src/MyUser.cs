/*
 * Models one monitored account's time limits and usage counters, and keeps them in the registry
 * under LogonMonitor. PopulateUserInfo builds the list from the Current subkeys and then applies
 * the Pending subkeys on top, while WriteUserInfo either stages every user under Pending or folds
 * Pending into the list and saves all of it under Current. Registry key names are
 * case-insensitive, so "current" and "Current" name the same key. Once a user has a sessionID,
 * lockSession disconnects that session and showMessage pops a box in it. getUser finds users by
 * their lower-cased id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace LogonTimerService
{
    public class MyUser
    {
        /*global variables*/
        public string id;
        /// <summary>
        /// Starts equal to dailyUsageLimit in each constructor. A Pending override changes only
        /// dailyUsageLimit, so after one the two can differ.
        /// </summary>
        public int actualDailyUsageLimit;
        public int dailyUsageLimit;
        public int sessionTimeLimit;
        public int minRecessTime;
        public int dailyUsage;

        public int RecessTime;
        public int sessionTime;
        /// <summary>
        /// -1 means no session is attached; lockSession and showMessage then do nothing.
        /// </summary>
        public int sessionID = -1;
        /// <summary>
        /// showMessage sends its box only while this is true. Every constructor sets it to false.
        /// </summary>
        public bool ifCountUsage;
        public string name;

        /*functions*/
        public MyUser(string id,int dUL,int sTL,int mRT,string name)
        {
            // Ids are lower-cased here so that getUser's lower-cased comparison matches whatever
            // case the caller passes.
            this.id = id.ToLower();
            this.actualDailyUsageLimit = dUL;
            this.dailyUsageLimit = dUL;
            this.sessionTimeLimit = sTL;
            this.minRecessTime = mRT;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            // With a zero minimum recess, RecessTime is set below minus the session limit. For
            // example, sessionTimeLimit 40 gives -41.
            if (this.minRecessTime == 0)
            {
                this.RecessTime = -this.sessionTimeLimit - 1;
            }
            else
            {
                this.RecessTime = 0;
            }
            this.ifCountUsage = false;
            System.Diagnostics.EventLog.WriteEntry("LogonTimer", "new user created\r\n\t userName: " + id + "\r\n\t dailyUsageLimit: " + dUL.ToString() + "\r\n\t sessionTimeLimit: " + sTL.ToString() + "\r\n\t minResessTime: " + minRecessTime.ToString());
            this.name=name;
        }

        /// <summary>
        /// Restores a user with saved counters, as read by PopulateUserInfo. rT is used only when
        /// minRecessTime is nonzero; otherwise the same -sessionTimeLimit-1 value as the first
        /// constructor applies.
        /// </summary>
        public MyUser(string id, int dUL, int sTL, int mRT,int dU,int sT,int rT,string name)
        {
            this.id = id.ToLower();
            this.actualDailyUsageLimit = dUL;
            this.dailyUsageLimit = dUL;
            this.sessionTimeLimit = sTL;
            this.minRecessTime = mRT;
            this.dailyUsage = dU;
            this.sessionTime = sT;

            if (this.minRecessTime == 0)
            {
                this.RecessTime = -this.sessionTimeLimit - 1;
            }
            else
            {
                this.RecessTime = rT;
            }
            this.ifCountUsage = false;
            System.Diagnostics.EventLog.WriteEntry("LogonTimer", "new user created\r\n\t userName: " + id + "\r\n\t dailyUsageLimit: " + dUL.ToString() + "\r\n\t sessionTimeLimit: " + sTL.ToString() + "\r\n\t minResessTime: " + minRecessTime.ToString() + "\r\n\t dailyUsage: " + dU.ToString() + "\r\n\t sessionTime: " + sT.ToString() + "\r\n\t recessTime: " + rT.ToString());
            this.name = name;
        }

        /// <summary>
        /// Fixed defaults for an id with no stored configuration. RecessTime starts one above
        /// minRecessTime, so with 10 it is 11.
        /// </summary>
        public MyUser(string id)
        {
            this.id = id.ToLower();
            this.actualDailyUsageLimit = 45;
            this.dailyUsageLimit = 45;
            this.sessionTimeLimit = 20;
            this.minRecessTime = 10;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            // Unlike the configured constructors, this does not depend on minRecessTime being
            // zero. It always computes 10 + 1.
            this.RecessTime = minRecessTime + 1;
            this.ifCountUsage = false;
            this.name = "External user";
        }

        public MyUser(string id, string name)
        {
            this.id = id.ToLower();
            this.actualDailyUsageLimit = 45;
            this.dailyUsageLimit = 45;
            this.sessionTimeLimit = 20;
            this.minRecessTime = 10;
            this.dailyUsage = 0;
            this.sessionTime = 0;
            this.RecessTime = minRecessTime + 1;
            this.ifCountUsage = false;
            this.name = name;
        }


        /// <summary>
        /// IntPtr.Zero passed as hServer means the local server. With wait false, the call returns
        /// without waiting for the disconnect to finish.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSDisconnectSession(IntPtr hServer, int sessionId, bool wait);

        [DllImport("Wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSSendMessage(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.I4)] int sessionId,
            String pTitle,
            [MarshalAs(UnmanagedType.U4)] int titleLength,
            String pMessage,
            [MarshalAs(UnmanagedType.U4)] int messageLength,
            [MarshalAs(UnmanagedType.U4)] int style,
            [MarshalAs(UnmanagedType.U4)] int timeout,
            out int respons,
            [MarshalAs(UnmanagedType.Bool)] bool bWait);


        /// <summary>
        /// Appended to the lock log entry so that the numeric reason codes 6, 7 and 8 appear next
        /// to their meanings.
        /// </summary>
        public static string strReason = "\r\n\t[6] Session time exceeded; \r\n\t[7] Daily limit exceeded; \r\n\t[8] Too little break time taken";

        /*this is for when the session was examined to be over its limit*/
        public void lockSession(int reason)
        {
            if (this.sessionID == -1)
                return;
            System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Locking session. Reason code: "+reason.ToString() + strReason, System.Diagnostics.EventLogEntryType.Information);
            // When minRecessTime is zero, the lock is only logged and the session stays connected.
            if (this.minRecessTime != 0)
                WTSDisconnectSession(IntPtr.Zero, this.sessionID, false);
        }

        public void showMessage(string title,string message)
        {
            if (this.sessionID == -1)
                return;
            if (ifCountUsage==true)
            {
                int  response;
                // The lengths are in bytes, so the character counts are multiplied by the platform
                // character size. The box times out after 10 seconds, and bWait false returns
                // without waiting for the user's reply.
                WTSSendMessage(IntPtr.Zero , 
                    sessionID, 
                    title, 
                    title.Length * Marshal.SystemDefaultCharSize, 
                    message , 
                    message.Length * Marshal.SystemDefaultCharSize,
                    0, 
                    10, 
                    out response, 
                    false);
            }
        }

        /// <summary>
        /// Current entries come first, then Pending entries change, add or remove users in that
        /// list. The Pending key itself is left in place here. GetValue defaults apply only when a
        /// value is missing. A value stored with a non-integer type makes the cast throw, and that
        /// entry is logged and skipped.
        /// </summary>
        public static  List<MyUser> PopulateUserInfo()
        {
            List<MyUser> returnList = new List<MyUser>();
            RegistryKey UserArray = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\LogonMonitor\current");
            if (UserArray!=null)
            foreach (var item in UserArray.GetSubKeyNames())
            {
                
                using (RegistryKey userInfo= UserArray.OpenSubKey(item))
                {
                    try
                    {
                        // The subkey name, lower-cased, becomes the user id. Stored usage counters
                        // carry over through the eight-argument constructor.
                        returnList.Add(new MyUser(item.ToLower(),
                            (int)userInfo.GetValue("dailyLimit", 60),
                            (int)userInfo.GetValue("sessionLimit", 40),
                            (int)userInfo.GetValue("minRecessTime", 10),
                            (int)userInfo.GetValue("dailyUsage",0),
                            (int)userInfo.GetValue("sessionUsage",0),
                            (int)userInfo.GetValue("recessTime",0),
                            (string)userInfo.GetValue("FullName")));
                    }
                    catch
                    {
                        System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Invalid value(s) found in registry #: " + item);
                    }
                }
            }
            else
            {
                    System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Configuration file not found", System.Diagnostics.EventLogEntryType.Error);
            }


            RegistryKey PendingUsers = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\LogonMonitor\Pending");
            if (PendingUsers != null)
                foreach (var item in PendingUsers.GetSubKeyNames())
                {
                    using (RegistryKey userInfo = PendingUsers.OpenSubKey(item))
                    {
                        try
                        {
                            // getUser sees only users already loaded from Current, so a Pending
                            // entry either updates or removes one of those, or adds a new user.
                            var temp_user= getUser(item.ToLower(),returnList);
                            if (temp_user == null)
                            {
                                // A missing FullName makes this Equals call throw. The entry then
                                // goes to the catch below and is skipped.
                                if (!((string)userInfo.GetValue("FullName")).Equals("ToBeRemoved"))
                                returnList.Add(new MyUser(item.ToLower(),
                                (int)userInfo.GetValue("dailyLimit", 60),
                                (int)userInfo.GetValue("sessionLimit", 40),
                                (int)userInfo.GetValue("minRecessTime", 10),
                                (int)userInfo.GetValue("dailyUsage", 0),
                                (int)userInfo.GetValue("sessionUsage", 0),
                                (int)userInfo.GetValue("recessTime", 0),
                                (string)userInfo.GetValue("FullName")));
                            }
                            else 
                            {
                                if (!((string)userInfo.GetValue("FullName")).Equals("ToBeRemoved"))
                                {
                                    // Only the limits and the name are replaced. The usage
                                    // counters, RecessTime and actualDailyUsageLimit keep the
                                    // values read from Current.
                                    temp_user.dailyUsageLimit = (int)userInfo.GetValue("dailyLimit", 60);
                                    temp_user.sessionTimeLimit = (int)userInfo.GetValue("sessionLimit", 40);
                                    temp_user.minRecessTime = (int)userInfo.GetValue("minRecessTime", 10);
                                    temp_user.name = (string)userInfo.GetValue("FullName");
                                }
                                else
                                    returnList.Remove(temp_user);
                                    
                                
                            }
                        }
                        catch
                        {
                            System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Invalid line(s) found in pending registry #: " + item);
                        }
                    }
                }

            if (UserArray != null)
                UserArray.Close();
            if (PendingUsers != null)
                PendingUsers.Close();
            return returnList;
        }

        /// <summary>
        /// toCurrent true merges Pending into users, removes users marked for deletion, deletes the
        /// Pending key and writes every user under Current. toCurrent false writes every user under
        /// Pending.
        /// </summary>
        public static void WriteUserInfo(List<MyUser> users,bool toCurrent)
        {

            // CreateSubKey opens both keys and creates them if they are missing. Any failure
            // outside the per-user loop is logged and ends the write.
            try
            {
                RegistryKey PendingKey = Microsoft.Win32.Registry.LocalMachine.
                    CreateSubKey(@"SOFTWARE\LogonMonitor\Pending");
                RegistryKey CurrentKey = Microsoft.Win32.Registry.LocalMachine.
                    CreateSubKey(@"SOFTWARE\LogonMonitor\Current");

                if (toCurrent)
                {
                    if (PendingKey != null)
                    {
                        foreach (var item in PendingKey.GetSubKeyNames())
                        {
                            var temp_user = getUser(item.ToLower(), users);
                            var subKey = PendingKey.OpenSubKey(item);

                            // Convert.ToString turns a missing FullName into an empty string, so
                            // the "ToBeRemoved" check below cannot throw.
                            var name = Convert.ToString(subKey.GetValue("FullName"));

                            if (temp_user == null)
                            {
                                // New users from Pending go through the five-argument constructor,
                                // so their counters start at zero. Convert.ToInt32 turns a missing
                                // value into 0, not into the 60/40/10 defaults that
                                // PopulateUserInfo uses.
                                if (!name.Equals("ToBeRemoved"))
                                users.Add(new MyUser(item, Convert.ToInt32(subKey.GetValue("dailyLimit")),
                                    Convert.ToInt32(subKey.GetValue("sessionLimit")),
                                    Convert.ToInt32(subKey.GetValue("minRecessTime")), name));
                            }
                            else {
                                if (!name.Equals("ToBeRemoved"))
                                {
                                    temp_user.dailyUsageLimit = Convert.ToInt32(subKey.GetValue("dailyLimit"));
                                    temp_user.sessionTimeLimit = Convert.ToInt32(subKey.GetValue("sessionLimit"));
                                    temp_user.minRecessTime = Convert.ToInt32(subKey.GetValue("minRecessTime"));
                                    temp_user.name = name;
                                }
                                else
                                {
                                    users.Remove(temp_user);
                                    // A user added from Pending and not yet written has no subkey
                                    // under Current.
                                    CurrentKey.DeleteSubKeyTree(item, false);
                                }
                            }
                            subKey.Close();
                        }
                        // Pending is deleted only after every entry has been merged into users. A
                        // later load therefore does not apply the same changes a second time.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LogonMonitor\Pending");
                    }
                }
                else
                {
                    if (PendingKey == null)
                        return;
                }

                

                // Each user has its own try, so one failed write is logged and the rest are still
                // saved. Integer values are stored as DWORDs, which matches the (int) casts in
                // PopulateUserInfo.
                foreach (var item in users)
                {
                    try
                    {
                        RegistryKey subKey;
                        if (toCurrent)
                            subKey = CurrentKey.CreateSubKey(item.id);
                        else
                            subKey = PendingKey.CreateSubKey(item.id);
                        subKey.SetValue("dailyLimit", item.dailyUsageLimit);
                        subKey.SetValue("sessionLimit", item.sessionTimeLimit);
                        subKey.SetValue("minRecessTime", item.minRecessTime);
                        subKey.SetValue("dailyUsage", item.dailyUsage);
                        subKey.SetValue("sessionUsage", item.sessionTime);
                        subKey.SetValue("recessTime", item.RecessTime);
                        subKey.SetValue("FullName", item.name);
                        subKey.Close();
                    }
                    catch
                    {
                        System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Write user error, user: " + item.id);
                    }
                }

                PendingKey.Close();
                CurrentKey.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("LogonTimer", "Write registry error: "+e.Message);
            }
        }

        /// <summary>
        /// Linear search. The loop does not stop at the first hit, so if ids repeat, the last match
        /// is returned. It returns null when the list has no match.
        /// </summary>
        public static MyUser getUser(string loginID, List<MyUser> userlist)
        {
            MyUser user = null;
            foreach (var temp_user in userlist)
            {
                if (temp_user.id.Equals(loginID.ToLower()))
                {
                    user = temp_user;
                }
            }
            return user;
        }

        /// <summary>
        /// One-line diagnostic dump. The daily column shows usage, then dailyUsageLimit, then
        /// actualDailyUsageLimit.
        /// </summary>
        public override string ToString()
        {
            String temp = "user ID: " + id +"\t";
            temp += "   sessionID: " + sessionID;
            temp += "   CountFlag: " + ifCountUsage.ToString() + "\t";
            temp += "   sessionTime: " + sessionTime + "/" + sessionTimeLimit + "\t";
            temp += "   dailyUsage: " + dailyUsage + "/" + dailyUsageLimit+"/"+actualDailyUsageLimit + "\t";
            temp += "   recessTime: " + RecessTime + "/" + minRecessTime;

            return temp;
        }

        /// <summary>
        /// Fields follow the order id, daily limit, session limit, minimum recess, daily usage,
        /// session time, recess, name. For example, a default user "bob" with delimiter "," gives
        /// "bob,45,20,10,0,0,11,External user". A null name becomes an empty last field.
        /// </summary>
        public string ToString(string delimiter)
        {
            return  id + delimiter + dailyUsageLimit.ToString() + delimiter + sessionTimeLimit.ToString() +
                delimiter + minRecessTime.ToString() + delimiter + dailyUsage.ToString() + delimiter + sessionTime.ToString() +
                delimiter + RecessTime.ToString()
                + delimiter + (String.IsNullOrEmpty(name) ? "" : name);
        }

            
    }
}
