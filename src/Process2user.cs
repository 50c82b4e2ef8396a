using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System;
using System.Text;

namespace LogonTimerService
{
    public class Process2user
    {
        /// <summary>
        /// Query-only access, the only right requested when the process token is opened.
        /// </summary>
        public const int TOKEN_QUERY = 8;
        private const int ERROR_NO_MORE_ITEMS = 259;

        enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        } ;

        /// <summary>
        /// Laid out like the native TOKEN_USER so that Marshal.PtrToStructure can read the buffer
        /// that GetTokenInformation fills.
        /// </summary>
        struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }


        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        /// <summary>
        /// Members are numbered from 1 to match the native enumeration. Only TokenUser is requested
        /// here.
        /// </summary>
        enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        } ;

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountSid(string lpSystemName, IntPtr Sid, StringBuilder name, ref int cbName, StringBuilder ReferencedDomainName, ref int cbReferencedDomainName, out int peUse);
        [DllImport("advapi32")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);
        
        [DllImport("kernel32")]
        static extern IntPtr GetCurrentProcess();
        
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokeInfoLength, ref int reqLength);


        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);


        [DllImport("advapi32", CharSet = CharSet.Auto)]
        static extern bool ConvertStringSidToSid([In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid, out IntPtr pSID);
        /// <summary>
        /// SID starts as the string "null" and stays that way if the token cannot be opened or
        /// read. The token is closed here after its SID has been read.
        /// </summary>
        public static bool processHandle_2_SID(IntPtr pHandle, out String SID)
        {
            

            IntPtr _Token = new IntPtr(0);
            bool _GetTokenInformationReturnValue = false;
            SID = "null";
            try
            {
                if (OpenProcessToken(pHandle, TOKEN_QUERY, ref _Token))
                {
                    _GetTokenInformationReturnValue = ProcessTokenToSid(_Token, out SID);
                    CloseHandle(_Token);
                }
                return _GetTokenInformationReturnValue;
            }
            catch (Exception)
            {
                return false;
            } 
        }

        /// <summary>
        /// If OpenProcessToken fails, token comes back as zero. A token that opens successfully is
        /// not closed here, so the caller receives an open handle.
        /// </summary>
        public static void processHandle_2_Token(IntPtr pHandle,out IntPtr token)
        {
            IntPtr _Token = new IntPtr(0);
            try
            {
                OpenProcessToken(pHandle, TOKEN_QUERY, ref _Token);

            }
            catch (Exception)
            {
            }
            token = _Token;
        }

        /// <summary>
        /// Uses the two-call pattern. The first GetTokenInformation call, with no buffer, only
        /// reports the required size in cb. The second call fills a buffer of that size.
        /// </summary>
        static bool ProcessTokenToSid(IntPtr pToken, out string stringSID)
        {
            TOKEN_USER tokenUser;
            int cb = 0;
            IntPtr ptrUser = IntPtr.Zero;
            bool ret = false;
            stringSID = "null";
            try
            {
            ret = GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, cb, ref cb);
            }catch
            {
            return false;
            }
            ptrUser = Marshal.AllocHGlobal(cb);
              try
            {
            ret = GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenUser, ptrUser, cb, ref cb);
            if (ret)
            {
            tokenUser =(TOKEN_USER)Marshal.PtrToStructure(ptrUser, typeof (TOKEN_USER));
            IntPtr pstr = IntPtr.Zero;
            ret = ConvertSidToStringSid(tokenUser.User.Sid, out pstr);
            // The string SID is copied into a managed string before its native buffer is released
            // with LocalFree.
            stringSID = Marshal.PtrToStringAuto(pstr);
            LocalFree(pstr);
            }
            return ret;
            }catch
            {
                return false;}
            finally
            {
                // The token buffer is freed on every path, including after an exception while the
                // structure is being read.
                Marshal.FreeHGlobal(ptrUser);
            }
        }


        /// <summary>
        /// A true result only means the process was found and opened. If the SID could not be read,
        /// SID is still the string "null".
        /// </summary>
        public static bool PID_2_SID(int PID, out String SID)
        {
            SID = string.Empty;

            try
            {
                using (Process _process = Process.GetProcessById(PID))
                {
                    processHandle_2_SID(_process.Handle, out SID);
                    return true;
                }
            }
            catch
            {
                return false;
            }
            
            
            
        }

        /// <summary>
        /// Returns null when the SID cannot be obtained. Account lookup failures from SID_2_Name
        /// reach the caller as exceptions.
        /// </summary>
        public static String processHandle_2_OwnerName(IntPtr pHandle)
        {
            int _use;
            String _SID ;

            if (processHandle_2_SID(pHandle, out _SID))
            {
                try
                {
                    return SID_2_Name(_SID, out _use);
                }
                catch (Exception ex)
               {
                   throw ex;
               }
            }
            else
            {
                return null;
            }
        }

       

        /// <summary>
        /// Passing a null system name looks the account up on the local computer. Both buffers hold
        /// 255 characters. _use receives the SID_NAME_USE kind of the account.
        /// </summary>
        public static string SID_2_Name(String stringSID, out int _use)
        {
            int userCapacity = 255;
            int domainCapacity = 255;
            StringBuilder domainName = new StringBuilder(domainCapacity);
            StringBuilder userName = new StringBuilder(userCapacity);
            IntPtr pSID;
            ConvertStringSidToSid(stringSID, out pSID);
            _use = 0;

            try
            {
                if (LookupAccountSid(null, pSID, userName, ref userCapacity, domainName, ref domainCapacity, out _use))
                {

                    return domainName.ToString() + "\\" + userName.ToString();
                }
                else
                {
                    // The Win32Exception takes the error code that LookupAccountSid recorded,
                    // which its SetLastError import keeps available.
                    throw new Win32Exception();
                } 
            }
            finally
            {
                // The SID buffer is allocated by ConvertStringSidToSid and must be freed with
                // LocalFree.
                LocalFree(pSID);
            }

        }


    }
}
