/*
 * Launches a published resource from its command-line arguments. LaunchImpl parses the arguments
 * into an ordered list of LaunchInfo strategies and may divert a file launch into the shell's Open
 * With dialog. It may also try to start a VPN, then runs the strategies in order until one
 * succeeds or is cancelled, and reports any failure to the user. Registry and network-drive
 * P/Invokes decide whether a file path on a client-mapped drive is rewritten to its original drive
 * letter. A process-wide counter, changed only around LaunchImpl, backs IsLaunching. The nested
 * LaunchInfo subclasses hand off to separate runners for ICA, online or offline RADE, meetings, or
 * shell content with optional SSO.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Web;
using System.Reflection;
using System.Linq;

using Dazzle.DB;
using Dazzle.Install.Env;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Dazzle.LaunchUtils;
using Microsoft.Win32;
using Dazzle.Model.MessageBoxService;
using System.Threading;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.Model.Authentication;

namespace Dazzle.Launcher
{
    /// <summary>
    /// Every member is static, so launchCount and the registry root below are shared by every
    /// caller in the process.
    /// </summary>
    static public class Program
    {
        //HKEY_LOCAL_MACHINE
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);

        /// <summary>
        /// Enumeration for various RP/RO registry options
        /// </summary>
        [Flags]
        public enum Reg
        {
            /// <summary>
            /// Access and view flags for RegOpenKeyEx; callers cast them to int and OR them into
            /// samDesired.
            /// </summary>
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            /// <summary>
            /// The WOW64 flags pick a registry view: IsUNCFeatureEnabled asks for the view named
            /// 64-bit, and IsNativeMappingEnabled for the one named 32-bit.
            /// </summary>
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            /// <summary>
            /// Combines both view bits; no code shown here uses it.
            /// </summary>
            WOW64_Res = 0x0300,
            /// <summary>
            /// Read and Write mix the single-right members with further raw bits, so they are not
            /// plain unions of the named flags above.
            /// </summary>
            Read = QueryValue | EnumerateSubKeys | Notify | 0x20019 | 0x0001,
            Write = SetValue | CreateSubKey | 0x20000 | 0x0002,
            Execute = Read,
            AllAccess = 0xf003f,
        }

        /// <summary>
        /// A zero return means success, and the handle comes back as an int that callers pass to
        /// the query functions and then to RegCloseKey.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        /// <summary>
        /// Called only from finally blocks, and only for a handle that is nonzero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern uint RegCloseKey(int hKey);

        /// <summary>
        /// No CharSet is given, so the string marshals as ANSI; IsNativeMappingEnabled uses it to
        /// read a text value into a StringBuilder.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueStr(int hKey,
            string lpValueName, int lpReserved,
            ref uint lpType, System.Text.StringBuilder lpData,
            ref uint lpcbData);

        /// <summary>
        /// The Unicode entry point fills a raw byte buffer, and IsUNCFeatureEnabled decodes the
        /// DWORD from those bytes itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int RegQueryValueEx(int hKey, [System.Runtime.InteropServices.In]string lpValueName, IntPtr lpReserved, out int lpType, [System.Runtime.InteropServices.Out]byte[] lpData, ref int lpcbData);

        /// <summary>
        /// Takes a root such as "Z:"; the code below tests only for the remote-drive code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetDriveType")]
        private static extern int GetDriveType(string lpRootPathName);

        /// <summary>
        /// Maps a local drive name to the remote name it is connected to. length carries the buffer
        /// size in and may be updated on return. Only the return code is checked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern int WNetGetConnection([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string localName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]StringBuilder remoteName, ref int length);

        /// <summary>
        /// Returns true unless the UNCEnabled value under the UncLinks key exists as a DWORD and is
        /// zero. A missing key, a failed open, or a value of another type leaves the default of
        /// true.
        /// </summary>
        private static bool IsUNCFeatureEnabled()
        {
            // Disable CDM if the UNCEnabled is off in the registry.
            bool bEnabled = true;
            // The handle starts at zero so the finally block closes only a key that was actually
            // opened.
            int hKey = 0;

            try
            {
                // Opens for query only, in the 64-bit view; any nonzero result is a failure code.
                uint lResult = RegOpenKeyEx(HKEY_LOCAL_MACHINE, "Software\\Obrotro\\UncLinks", 0, (int)Reg.QueryValue | (int)Reg.WOW64_64Key, out hKey);
                // This early return still runs the finally block, and the result stays at its
                // default of true.
                if (lResult != 0)
                {
                    // Can't open the Unc regkey
                    return bEnabled;
                }

                // Query the UNCEnabled key
                int returnKind = 0;
                // The buffer has room for a four-byte DWORD. The query's return code is not
                // checked, so the DWORD branch runs only when the reported type is DWord.
                int sizeOfValue = 5;
                byte[] returnBuffer = new byte[sizeOfValue];

                RegQueryValueEx(hKey, "UNCEnabled", IntPtr.Zero, out returnKind, returnBuffer, ref sizeOfValue);
                if (returnKind == (int)RegistryValueKind.DWord)
                {
                    // Rebuilds the DWORD in little-endian order: bytes 01 00 00 00 give 1, so the
                    // feature is enabled, while four zero bytes give 0 and disable it.
                    int val = returnBuffer[0] | returnBuffer[1] << 8 | returnBuffer[2] << 16 | returnBuffer[3] << 24;
                    bEnabled = val != 0;
                }
            }
            finally
            {
                // Close the opened key
                if (hKey != 0)
                {
                    // Closing in finally releases the handle even if the query throws.
                    RegCloseKey(hKey);
                }
            }

            Tracer.Launch.Trace("IsUNCFeatureEnabled {0}", bEnabled);

            return bEnabled;
        }

        /// <summary>
        /// Returns true only when the NativeDriveMapping value under the client-drive configuration
        /// key, in the 32-bit view, reads "True" ignoring case. A missing key or value yields
        /// false.
        /// </summary>
        private static bool IsNativeMappingEnabled()
        {
            // Defaults to false, the opposite of IsUNCFeatureEnabled, so a machine without the key
            // counts as having native mapping off.
            bool bEnabled = false;
            int regHandle = 0;

            try
            {
                // Make sure the NativeMapping key is false
                uint retValue = RegOpenKeyEx(HKEY_LOCAL_MACHINE, "Software\\Obrotro\\ICA Client\\Engine\\Configuration\\Advanced\\Modules\\ClientDrive", 0, (int)Reg.QueryValue | (int)Reg.WOW64_32Key, out regHandle);
                if (retValue != 0)
                {
                    // Can't open the ClientDrive regkey so assume false
                    return bEnabled;
                }

                // Query the NativeDriveMapping value
                uint returnKind = 0;
                // The StringBuilder capacity and the size passed to the query both start at 1024.
                // The query's result is ignored, so if nothing is read the builder stays empty and
                // the comparison below fails.
                uint sizeOfValue = 1024;
                StringBuilder returnBuffer = new StringBuilder((int)sizeOfValue);

                RegQueryValueStr(regHandle, "NativeDriveMapping", 0, ref returnKind, returnBuffer, ref sizeOfValue);

                string retValString = returnBuffer.ToString();
                // Only an exact case-insensitive match counts: "true" and "TRUE" pass, but "1" or
                // "Yes" do not.
                bEnabled = string.Equals(retValString, "True", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                // Close the opened key
                if (regHandle != 0)
                {
                    RegCloseKey(regHandle);
                }
            }

            Tracer.Launch.Trace("IsNativeMappingEnabled {0}", bEnabled);

            return bEnabled;
        }

        /// <summary>
        /// For a drive connected to a share under \\Client\, returns the character right after that
        /// prefix, which is the client-side drive letter. Local drives, failed lookups and other
        /// shares all return the character '0', which callers treat as "no mapping".
        /// </summary>
        private static char CdmGetOriginalDrive(char DriveLetter)
        {
            // default is 0, in which case CDM has been disabled

            char retVal = '0';
            // Builds "X:" with no trailing backslash; both GetDriveType and WNetGetConnection
            // receive this form.
            string DrivePath = DriveLetter + ":";

            if (GetDriveType(DrivePath) == 0x4 /*DRIVE_REMOTE*/)
            {
                // The buffer holds 513 characters, and that capacity is passed as the starting
                // length.
                StringBuilder remoteName = new StringBuilder(513);
                int length = remoteName.Capacity;
                int ret = WNetGetConnection(DrivePath, remoteName, ref length);

                if (ret == 0)
                {
                    // Drive is remote
                    string remoteResource = remoteName.ToString();
                    // Requires at least one character after the prefix, so the index below is in
                    // range. The match is ordinal and case-sensitive: \\Client\C$ yields 'C', but
                    // \\client\C$ is not recognised.
                    if (remoteResource.Length > @"\\Client\".Length && remoteResource.StartsWith(@"\\Client\", StringComparison.Ordinal))
                    {
                        // Mapped to CDM. Retrieve original drive letter CDM has remapped
                        retVal = remoteResource[@"\\Client\".Length];
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Replaces only the first character of filePath, so the path must start with a drive
        /// letter. For example, "Z:\docs\a.txt" on a drive connected to \\Client\C$ becomes
        /// "C:\docs\a.txt". The caller must pass a non-empty string.
        /// </summary>
        private static void CheckAndAdjustCDMPath(ref string filePath)
        {
            Tracer.Launch.Trace("CheckAndAdjustCDMPath  path {0} ", filePath);

            // Replace the drive used to launch with the original drive letter for CDM
            char drive = CdmGetOriginalDrive(filePath[0]);
            // '0' is the sentinel from CdmGetOriginalDrive, and it leaves the path unchanged.
            if (drive != '0')
            {
                filePath = drive + filePath.Substring(1);
            }
        }

        /// <summary>
        /// Passes the id to the progress UI, which uses it to decide which launch box to cancel.
        /// </summary>
        public static void CancelLaunch(uint launchBoxId)
        {
            LaunchProgressUI.Cancel(launchBoxId);
        }

        /// <summary>
        /// Name of a per-extension value under HKCU Software\Classes that holds, as a file-time
        /// string, the moment this method last reopened a file through the Open With dialog.
        /// </summary>
        const string STR_DazzleFTAChoiceTime = "DazzleFTAChoice";

        /// <summary>
        /// Switch the association for the given file type to the actual handler
        /// and reopen the file.  Return true if this was done, and false otherwise
        /// </summary>
        internal static bool FTASwitch(string file)
        {
            // The trace block spans the whole decision. It returns false as soon as any stage says
            // to launch normally: no extension, no per-user class key, a recent reopen, a handler
            // that is not ours, no rival handler, or a user choice already made. Only when all
            // stages pass does it reopen the file through the Open With dialog and return true.
            using (Tracer.FTA.Block("FTASwitch for {0}", file))
            {
                // Any exception, including a stored timestamp that fails to parse, is logged and
                // turned into false, so the normal launch goes ahead.
                try
                {
                    // Later we will pass this into the shell - we should strip out any arguments here
                    file = Utils.Tokenize(file)[0];

                    // The extension keeps its leading dot, so "report.docx" gives ".docx", which
                    // is appended directly to the registry paths below.
                    string ext = "";
                    int index = file.LastIndexOf('.');
                    if (index != -1)
                        ext = file.Substring(index);
                    else
                        return false;

                    // Opened writable because this method deletes and sets the choice timestamp
                    // under this key.
                    using (RegistryKey KeyCU = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext, true))
                    {
                        // Without a per-user class key for the extension, there is no per-user
                        // association to switch.
                        if (KeyCU == null)
                        {
                            Tracer.FTA.Trace("Cannot find HKCU\\...\\{0} abort fta switch", ext);
                            return false;
                        }

                        // The timestamp is written just before the dialog is launched, so finding
                        // it means this extension was sent to the dialog on an earlier call.
                        string strDazzleFTAChoices = (string)KeyCU.GetValue(STR_DazzleFTAChoiceTime, null);
                        if (strDazzleFTAChoices != null)
                        {
                            Tracer.FTA.Trace("Found {0} = {1}", STR_DazzleFTAChoiceTime, strDazzleFTAChoices);
                            // The value is deleted as soon as it is read, so the loop guard blocks
                            // only the next call. A later call with no fresh timestamp runs every
                            // check again.
                            KeyCU.DeleteValue(STR_DazzleFTAChoiceTime, false);

                            //we now have a previous FTA choice start prevention stuff that detects that it hasen't been cleared!
                            DateTime chosen = DateTime.FromFileTime(long.Parse(strDazzleFTAChoices));
                            Tracer.FTA.Trace("FTA choice dialog shown at {0}", chosen);
                            // If FTALoopPreventionTime were 30 seconds and the dialog was shown 10
                            // seconds ago, the method returns false and the app launches instead
                            // of reopening the dialog.
                            if (DateTime.Now - chosen < Config.FTALoopPreventionTime)
                            {
                                Tracer.FTA.Trace("Abort FTA choice (loop prevention)");
                                return false;
                            }
                        }

                        //check if the custom file handler for that is set to us!
                        string strAssoc = (string)KeyCU.GetValue("", null);
                        // Only a per-user default ProgId with the prefix tested here counts as
                        // this app's handler. The test ignores case.
                        bool IsDefault = (strAssoc != null && strAssoc.StartsWith("Dazzle.", StringComparison.OrdinalIgnoreCase));
                        if (!IsDefault)
                        {
                            Tracer.FTA.Trace("Not default handler => don't show FTA switch");
                            return false;
                        }
                        // Kept so the checks below can ignore this app's own ProgId wherever it
                        // appears.
                        string ourProgId = strAssoc;

                        //check our root if we are the only application!
                        //check openwithprogids && openwithlist for OTHER applications also those that are 'dazzledefaultfta'.*
                        bool IsSoleHandler = true;
                        // Looks for a rival handler in OpenWithProgIds, listed as subkeys or as
                        // value names. An entry that is neither our ProgId nor one with the
                        // default-FTA placeholder prefix means another handler exists.
                        using (RegistryKey OpenWithProgIds = Registry.ClassesRoot.OpenSubKey(ext + @"\OpenWithProgIds", false))
                        {
                            if (OpenWithProgIds != null)
                            {
                                // The prefix test here is case-sensitive, while the ProgId
                                // comparison ignores case.
                                foreach (String ids in OpenWithProgIds.GetSubKeyNames())
                                    if (!ids.StartsWith("DazzleDefaultFTA") && !ids.Equals(ourProgId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Tracer.FTA.Trace("Not sole handler. Also found PROGID.Key {0}", ids);
                                        IsSoleHandler = false;
                                        break;
                                    }

                                // Value names are checked too; the unnamed default value shows up
                                // as an empty name and is skipped.
                                foreach (String value in OpenWithProgIds.GetValueNames())
                                {
                                    //progid values that start with dazzledefaultfta dont count...
                                    if (!value.StartsWith("DazzleDefaultFTA") && !value.Equals(ourProgId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value))
                                    {
                                        Tracer.FTA.Trace("Not sole handler. Also found PROGID.Value {0}", value);
                                        IsSoleHandler = false;
                                        break;
                                    }
                                }
                            }
                        }
                        if (IsSoleHandler)
                        {
                            // Under OpenWithList, any subkey at all counts as another application,
                            // whatever its name.
                            using (RegistryKey OpenWithList = Registry.ClassesRoot.OpenSubKey(ext + @"\OpenWithList", false))
                            {
                                if (OpenWithList != null)
                                {
                                    if (OpenWithList.SubKeyCount > 0)
                                    {
                                        Tracer.FTA.Trace("Not sole handler. Also found entry under OpenWithList");
                                        IsSoleHandler = false;
                                    }
                                }
                            }
                        }
                        if (IsSoleHandler)
                        {
                            // The last check reads the extension's default value in the merged
                            // classes root. It counts as a rival handler only if it is not ours or
                            // a placeholder and its ProgId key actually exists.
                            using (RegistryKey OS = Registry.ClassesRoot.OpenSubKey(ext, false))
                            {
                                if (OS != null)
                                {
                                    string OSValue = OS.GetValue(null) as string;
                                    if (OSValue != null && !OSValue.StartsWith("DazzleDefaultFTA") && !OSValue.Equals(ourProgId, StringComparison.OrdinalIgnoreCase))
                                    {
                                        using (RegistryKey OtherApp = Registry.ClassesRoot.OpenSubKey(OSValue, false))
                                        {
                                            if (OtherApp != null)
                                            {
                                                Tracer.FTA.Trace("Not sole handler. Also found default value");
                                                IsSoleHandler = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // With no rival handler there is nothing to choose between, so the app
                        // launches normally.
                        if (IsSoleHandler)
                            return false;

                        //check if we are the 'user chosen' application...
                        bool UserChoice = false;

                        // Explorer's per-user FileExts record: a UserChoice subkey or a ProgId
                        // value means the user has already picked a handler, so the dialog is not
                        // shown.
                        using (RegistryKey UserExts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext, false))
                        {
                            if (UserExts != null)
                            {
                                using (RegistryKey UserChoices = UserExts.OpenSubKey("UserChoice"))
                                    if (UserChoices != null)
                                        UserChoice = true;
                                if (!UserChoice && UserExts.GetValue("ProgId", null) != null)
                                    UserChoice = true;
                            }
                        }

                        Tracer.FTA.Trace("User choice from Explorer\\FileExt = {0}", UserChoice);

                        if (UserChoice)
                        {
                            Tracer.FTA.Trace("User has made choice -> run app");
                            return false;
                        }

                        Tracer.FTA.Trace("User has not made choice -> show switcher");
                        //mark the choice
                        Tracer.FTA.Trace("Set {0} key to {1}", STR_DazzleFTAChoiceTime, DateTime.Now);
                        // Stamps the current time before reopening, so the next call for this
                        // extension can detect and break a reopen loop.
                        KeyCU.SetValue(STR_DazzleFTAChoiceTime, DateTime.Now.ToFileTime().ToString());
                    }

                    //reopen the file to invoke the fta switch dialog
                    string args = @"shell32.dll,OpenAs_RunDLL " + file;
                    // The file path is appended to the rundll32 arguments exactly as
                    // Utils.Tokenize returned it.
                    Tracer.FTA.Trace("Reopen file using shell Arguments={0}", args);

                    //temporarily remove the file association - it puts none selected in the choice dialog
                    if (Config.EnabledDefaultFTAs)
                    {
                        // Removes the default association so the dialog starts with nothing
                        // preselected. It is recreated below only if a shortcut path has been
                        // recorded by then.
                        InstallUtils.RemoveDefaultFileTypeAssociation(ext);
                    }

                    // rundll32 is started directly rather than through the shell, with its output
                    // streams redirected.
                    ProcessStartInfo info = new ProcessStartInfo("rundll32.exe");
                    info.UseShellExecute = false;
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardError = true;
                    info.Arguments = args;

                    // Disposing the Process object at the end of the using block releases the
                    // handle but does not close the dialog.
                    using (Process proc = Process.Start(info))
                    {
                        // Waits at most five seconds for the dialog process, then carries on
                        // whether or not the user has chosen.
                        if (Config.EnabledDefaultFTAs)
                        {
                            // Wait for the user to make a choice
                            if (proc != null)
                                proc.WaitForExit(5000);

                            // The FTA data is written to HKEY_CURRENT_USER/Software/Obrotro/Dazzle after the processing of the InstallLite is successfully completed
                            using (RegistryKey KeyDazzle = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle"))
                            {
                                // CreateSubKey creates the key if it is missing; the null check
                                // covers a failed create.
                                if (KeyDazzle != null)
                                {
                                    string shortcutPath = (string)KeyDazzle.GetValue("FTAShortcut", null);

                                    // If no shortcut path was recorded, the association removed
                                    // above stays removed.
                                    if (shortcutPath != null)
                                    {
                                        //registry has been created during this session by the installLite app now create the new default using the installFTA function
                                        InstallUtils.CreateDefaultFileTypeAssociation(ext, shortcutPath);
                                    }
                                }
                            }
                        }
                    }
                    // True tells LaunchImpl the file went to the dialog, so LaunchImpl stops with
                    // Failed and tries no strategy.
                    return true;
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than rethrown, so a failed check never blocks the
                    // launch itself.
                    Tracer.FTA.Error(ex, "Error on  FTA check");
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks up the resource by id and sets its launching flag. Returns null when state or the
        /// id is missing or nothing matches, and the caller then has no resource flag to clear
        /// later.
        /// </summary>
        private static IResource MarkResourceAsLaunching(IGlobalState state, string obrotroId)
        {
            if (state != null && obrotroId != null)
            {
                IResource resource = state.GetResourceById(obrotroId);
                if (resource != null)
                    resource.IsLaunching = true;
                return resource;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Number of Launch calls in progress on all threads. It is changed only through
        /// Interlocked and read with a volatile read.
        /// </summary>
        private static int launchCount;

        /// <summary>
        /// Raises the counter for exactly the duration of LaunchImpl. The finally block lowers it
        /// even when LaunchImpl throws, so a failed launch does not leave IsLaunching true.
        /// </summary>
        public static LaunchStatus Launch(IGlobalState state, IList<string> args, bool silent, IResource optResource, ReconnectAction icaReconnectAction, Action postLaunchAction)
        {
            try
            {
                System.Threading.Interlocked.Increment(ref launchCount);
                return LaunchImpl(state, args, silent, optResource, icaReconnectAction, postLaunchAction);
            }
            finally
            {
                System.Threading.Interlocked.Decrement(ref launchCount);
            }
        }

        /// <summary>
        /// True while at least one Launch call is running; two overlapping launches make the count
        /// 2, and it stays true until both have finished.
        /// </summary>
        public static bool IsLaunching
        {
            get { return System.Threading.Thread.VolatileRead(ref launchCount) > 0; }
        }

        /// <summary>
        /// Returns the encoding named by the charset parameter of a Content-Type header, or UTF-8
        /// if none is given. For example, "text/plain; charset=iso-8859-1" splits into "text/plain"
        /// and " charset=iso-8859-1", and the second part's trimmed name matches.
        /// </summary>
        private static Encoding GetEncodingFromContentType(string contentType)
        {
            Encoding retEncoding = Encoding.UTF8;

            string[] parameters = contentType.Split(';');

            foreach (string parameter in parameters)
            {
                string[] pairs = parameter.Split('=');

                // Only parts with exactly one '=' are considered, the name test ignores case, and
                // the first charset found wins.
                if ((pairs.Length == 2) && (pairs[0].Trim().ToLower() == "charset"))
                {
                    // Encoding.GetEncoding throws for a name it does not know; ContentLaunchInfo's
                    // catch turns that into CouldNotContactStore.
                    retEncoding = Encoding.GetEncoding(pairs[1].Trim());
                    break;
                }
            }
            return retEncoding;
        }

        /// <summary>
        /// Outcome returned to Launch's caller. FailedRemoveResource appears only when the user
        /// agrees to remove an app that is no longer available.
        /// </summary>
        public enum LaunchStatus
        {
            Failed = 0,
            Succeeded = 1,
            FailedRemoveResource = 2,
        }

        /// <summary>
        /// Runs the launch pipeline in order: parse, revocation check, optional file-type switch
        /// and drive remapping, marking the resource, optional VPN start, then the strategies. Each
        /// attempt adds one entry to results. Any failure dialog is picked from those results in a
        /// fixed priority.
        /// </summary>
        private static LaunchStatus LaunchImpl(IGlobalState state, IList<string> args, bool silent, IResource optResource, ReconnectAction icaReconnectAction, Action postLaunchAction)
        {
            Tracer.Launch.Trace(TraceKind.Info, "Launch args={0}, state={1} silent={2} res={3}", Utils.DumpList(args), state, silent, optResource);

            Config.CheckForInstalledComponentsWhenNeeded();

            string appCommandLine, obrotroId;
            IList<LaunchInfo> launchOrder;
            IProvider store;
            string vpnLaunchHint;
            // On failure, ProcessCommandLine has already shown a usage message unless the launch
            // is silent.
            bool retVal = ProcessCommandLine(state, args, silent, out appCommandLine, out launchOrder, out store, out obrotroId, out vpnLaunchHint);
            // A parse failure releases the caller's resource from its launching state before
            // returning.
            if(!retVal)
            {
                if(optResource != null)
                    optResource.IsLaunching = false;
                return LaunchStatus.Failed;
            }
            // A resource supplied by the caller overrides any -s store id, so every strategy uses
            // that resource's own provider.
            if (optResource != null) // this should never happen but just in case...
                store = optResource.Provider;

            // Checked before any attempt. A revoked app shows its own message and returns Failed
            // without the usual failure dialog.
            if (CheckAndWarnForRevokedApp(state, optResource, obrotroId))
                return LaunchStatus.Failed;

            if (appCommandLine != null)
            {
                Tracer.Launch.Trace("CommandLine Aguments:{0}", appCommandLine);
            }
            // The file-type switch and the drive remapping both sit inside this block, so both are
            // skipped when the FTA check is off or there is no file or command line.
            if (Config.EnableFTACheckOnFirstUse && !string.IsNullOrEmpty(appCommandLine))
            {
                // True means the file was handed to the Open With dialog instead, so this launch
                // stops as Failed and shows no message.
                if (FTASwitch(appCommandLine))
                {
                    if(optResource != null)
                        optResource.IsLaunching = false;
                    return LaunchStatus.Failed;
                }
                // Remaps only when both features are off. IsUNCFeatureEnabled defaults to true, so
                // the UNCEnabled value must exist and be zero. The length test guards the
                // first-character access.
                if (appCommandLine != null && !IsUNCFeatureEnabled() && !IsNativeMappingEnabled() && appCommandLine.Length >= 1)
                {
                    CheckAndAdjustCDMPath(ref appCommandLine);
                    Tracer.Launch.Trace("New Path {0}", appCommandLine);
                }
            }

            // optResource may still be null after this if no resource matches the id; every later
            // use of it checks for null.
            if (optResource == null)
                optResource = MarkResourceAsLaunching(state, obrotroId);

            // This value is overwritten by the VPN bail paths or by each attempt, and reported as
            // is when a VPN exception causes a bail.
            LaunchResult retLaunchResult = LaunchResult.Error; // should never stay like

            bool shouldBail = false;
            // The VPN step runs only when -vpn supplied a hint, and that hint is passed as the
            // store URL for the network-location lookup.
            if (!string.IsNullOrEmpty(vpnLaunchHint))  //This is only for VPN version of Receiver - Launch the VPN session indirectly (HDX Broad adaptor launch feature)
            {
                Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: URL=\"" + vpnLaunchHint + "\"");
                // Polls up to 20 times, sleeping 2 seconds after each answer that is still
                // Deciding, so it waits about 40 seconds at most before giving up.
                int retryCount = 20;
                NetworkLocation networkLocation = NetworkLocation.NetworkLocationDeciding;
                while ((--retryCount) >= 0)
                {
                    try
                    {
                        uint networkLocationProxy = 0;
                        // If the call returns false, the location keeps its previous value, so an
                        // unresolved store keeps polling until the retries run out.
                        if (AppReceiverDLL.GetNetworkLocationForStore(vpnLaunchHint, ref networkLocationProxy))
                            networkLocation = (NetworkLocation)networkLocationProxy;
                        if (networkLocation == NetworkLocation.NetworkLocationDeciding)
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "Network location deciding. retry ({0} togo)", retryCount);
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: Current Network detected as {0}", networkLocation);
                            break;
                        }
                    }
                    catch (Exception ex)  // We are already about to check the type of error by other means and determine if network is connected
                    {
                        Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: GetNetworkLocationForStore exception");
                        Tracer.Launch.Error(ex, "VPN Launch hint: GetNetworkLocationForStore exception");
                        // An exception stops polling with the location still at Deciding, which
                        // the switch below treats as no VPN attempt.
                        break;
                    }
                }

                // Only the outside and hotspot locations try to start the VPN. Deciding, LAN, none
                // and VPN skip it and go straight on to the launch attempts.
                switch (networkLocation)
                {
                    case NetworkLocation.NetworkLocationDeciding:
                    case NetworkLocation.NetworkLocationLAN:
                    case NetworkLocation.NetworkLocationNone:
                    case NetworkLocation.NetworkLocationVPN:
                        Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: Skipping VPN Launch attempt");
                        break;

                    case NetworkLocation.NetworkLocationOutside:
                    case NetworkLocation.NetworkLocationHotspot:
                        Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: Attempting to start VPN");
                        try
                        {
                            // The status from the DLL is cast straight to VPNStatus; any value not
                            // listed below falls to the default branch.
                            VPNStatus status = (VPNStatus)AppReceiverDLL.ConnectivityCheck(true);
                            switch (status)
                            {
                                case VPNStatus.AR_STATUS_SUCCESS:
                                case VPNStatus.AR_STATUS_VPN_CONNECTED:
                                case VPNStatus.AR_STATUS_VPN_ALREADY_CONNECTED:
                                case VPNStatus.AR_STATUS_VPN_STARTED:
                                case VPNStatus.AR_STATUS_VPN_LAUNCHED:
                                    Tracer.Launch.Trace(TraceKind.Info, "VPN Launch hint: VPN Launch attempt successful");
                                    break;

                                // Missing credentials is recorded as Cancelled, so no failure
                                // dialog follows. Any other non-success status bails with Error.
                                case VPNStatus.AR_STATUS_VPN_NO_CREDENTIALS:
                                    Tracer.Launch.Trace(TraceKind.Warning, "VPN Launch hint: ConnectivityCheck() returned user aborted.");
                                    shouldBail = true;
                                    retLaunchResult = LaunchResult.Cancelled;
                                    break;

                                default:
                                    Tracer.Launch.Trace(TraceKind.Warning, "VPN Launch hint: ConnectivityCheck() returned failure.");
                                    shouldBail = true;
                                    retLaunchResult = LaunchResult.Error;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception bails with retLaunchResult still at its initial Error.
                            shouldBail = true;
                            Tracer.Launch.Trace(TraceKind.Info, "VPN launch hint: AppReceiverDLL.ConnectivityCheck() exception");
                            Tracer.Launch.Error(ex, "VPN Launch hint: AppReceiverDLL.ConnectivityCheck() exception");
                        }
                        break;
                }
            }

            // Sized for one result per strategy, although the loop may stop early.
            List<LaunchResult> results = new List<LaunchResult>(launchOrder.Count);

            // A bail records a single result and skips every strategy. The launching flag is
            // cleared here because the clearing code below sits in the other branch.
            if (shouldBail)
            {
                results.Insert(0, retLaunchResult);
                if (optResource != null)
                    optResource.IsLaunching = false;
            }
            else
            {
                // Strategies run in command-line order, and Success or Cancelled stops the loop.
                // For -ica X -onlinerade Y, a CouldNotContactStore from the ICA attempt leads on
                // to the RADE attempt, and both results are kept.
                for (int i = 0; i < launchOrder.Count; i++)
                {
                    LaunchInfo launchInfo = launchOrder[i];
                    Tracer.Launch.Trace(TraceKind.Info, "Try launch type {0} of {1} = {2}", i, launchOrder.Count, launchInfo.GetType().Name);
                    // Each attempt is bracketed by SuppressCallComplete and EnableCallComplete,
                    // and CallComplete itself is called once after the loop.
                    ProblemReporter.SuppressCallComplete();
                    try
                    {
                        // An exception from a strategy is logged and recorded as Error, and the
                        // loop goes on to the next strategy.
                        retLaunchResult = launchInfo.DoLaunch(store, state, obrotroId, appCommandLine, icaReconnectAction);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Launch.Trace(TraceKind.Warning, "Launch (sub)attempt failed {0}", ex.Message);
                        Tracer.Launch.Error(ex, "Exception detail");
                        retLaunchResult = LaunchResult.Error;
                    }

                    ProblemReporter.EnableCallComplete();

                    // Because i always equals results.Count here, this insert appends.
                    results.Insert(i, retLaunchResult);

                    if (retLaunchResult == LaunchResult.Success || retLaunchResult == LaunchResult.Cancelled)
                        break;
                }

                // The post-launch action runs only when the last attempt succeeded, never after a
                // bail.
                if (postLaunchAction != null && retLaunchResult == LaunchResult.Success)
                {
                    postLaunchAction();
                }

                // Turn off the graphic animations if we've finished the launch process
                if (optResource != null)
                {
                    // On success the flag is cleared after three seconds on the state's
                    // dispatcher; on any other outcome it is cleared at once.
                    if (results.Contains(LaunchResult.Success))
                    {
                        // resource will remove isLaunching flag automatically after 3s
                        ResourceUtils.ClearLaunchAfterDelay(optResource, state.Dispatcher.DispatcherObject, TimeSpan.FromSeconds(3));
                    }
                    else
                    {
                        optResource.IsLaunching = false;
                    }
                }
            }

            // Cancelled and bailed launches are noted as errors too, since only Success counts
            // here.
            if (!results.Contains(LaunchResult.Success))
                ProblemReporter.NoteError();
            ProblemReporter.CallComplete();

            // A dialog appears only when the launch is not silent and nothing succeeded or was
            // cancelled. The first matching branch wins, so results [MissingSoftware,
            // NoCredentials] show only the credentials message.
            if (!silent && !results.Contains(LaunchResult.Success) && !results.Contains(LaunchResult.Cancelled))
            {
                //conditions to show the 'not working' warning
                if (results.Contains(LaunchResult.NoCredentials))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.NoCredentialsSupplied, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.CouldNotContactStore) && store != null)
                {
                    // The unreachable-farm text is formatted with the store's friendly name, which
                    // is why this branch needs a resolved store.
                    MessageBoxProvider.ShowTopMost(CommonResource.CouldNotStartApp,
                        string.Format(CommonResource.FarmUnReachable, store.FriendlyName),
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.CouldNotFindStore))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.StoreNotFound, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.MissingSoftware))
                {
                    // Passes the resource's client types when a resource is known, or null
                    // otherwise.
                    Extensions.WarnNoClient(false, optResource != null ? optResource.ExtensionClientTypes : null);
                }
                else if (results.Contains(LaunchResult.NotDownloaded) && results.Count == 1)
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.NotDownloaded, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.CertificateError))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.LaunchFailedCertificate, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.PassthroughClientError))
                {
                    // Names the resource, or falls back to the raw id when no resource was found.
                    string message = String.Format(CommonResource.LaunchCurrentDesktop, optResource != null ? optResource.FriendlyName : obrotroId);
                    MessageBoxProvider.ShowTopMost(message, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if (results.Contains(LaunchResult.SessionLimitExceeded))
                {
                    // This branch and the final fallback use MessageBox.Show directly rather than
                    // the top-most provider.
                    MessageBox.Show(CommonResource.SessionExceeded,
                    CommonResource.MessageBoxProvider_Show_Obrotro_Receiver, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else if ((optResource != null && optResource.State.IsRemovedFromProvider()) || results.Contains(LaunchResult.AppRemoved))
                {
                    if (Config.AskToRemoveResourcesOnLaunch)
                    {
                        MessageBoxResult result = MessageBoxProvider.Show(
                            String.Format(CommonResource.LaunchFailedAppUnavailableRemove, optResource != null ? optResource.FriendlyName : obrotroId),
                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                        // Yes returns FailedRemoveResource at once so the caller can remove the
                        // resource; No falls through to the final Failed.
                        if (result == MessageBoxResult.Yes)
                            return LaunchStatus.FailedRemoveResource;
                    }
                    else
                    {
                        MessageBoxProvider.Show(
                            String.Format(CommonResource.LaunchFailedAppUnavailable, optResource != null ? optResource.FriendlyName : obrotroId),
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    // No launch successful...
                    MessageBox.Show(CommonResource.LaunchFailed,
                        CommonResource.MessageBoxProvider_Show_Obrotro_Receiver, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }

            // Success anywhere in the list counts, even if earlier attempts failed.
            return results.Contains(LaunchResult.Success) ? LaunchStatus.Succeeded : LaunchStatus.Failed;
        }

        /// <summary>
        /// Resolves the resource from the id when the caller passed none. A revoked subscription
        /// clears the launching flag, shows a message and returns true. The lookup result is local,
        /// so it does not replace LaunchImpl's optResource.
        /// </summary>
        private static bool CheckAndWarnForRevokedApp(IGlobalState state, IResource optResource, string obrotroId)
        {
            if (optResource == null && state != null && obrotroId != null)
                optResource = state.GetResourceById(obrotroId);
            if (optResource != null && optResource.ServerState == ServerSubscriptionState.Revoked)
            {
                optResource.IsLaunching = false;
                MessageBoxProvider.ShowTopMost(CommonResource.Launch_AppIsRevoked, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes a single pass over args, and a flag that takes a value consumes the next element.
        /// Launch-type flags append to launchOrder in order, while -s, -file, -ObrotroID and -vpn
        /// keep the last value given. Unknown tokens fail only when not silent; in silent mode they
        /// are skipped. At least one launch type is required.
        /// </summary>
        private static bool ProcessCommandLine(IGlobalState state, IList<string> args, bool silent, out string appCommandLine, out IList<LaunchInfo> launchOrder, out IProvider store, out string obrotroId, out string vpnLaunchHint)
        {
            string storeId = null;
            launchOrder = new List<LaunchInfo>();
            appCommandLine = null;
            store = null;
            obrotroId = null;
            vpnLaunchHint = null;
            // Tracks the most recent -content entry so that a following -ssoUrl can attach to it.
            ContentLaunchInfo lastContent = null;

            for (int i = 0; i < args.Count; i++)
            {
                if (args[i] == "-s")
                {
                    i++;
                    // Only the id is stored during the loop; it is resolved to a provider after
                    // parsing.
                    storeId = args[i];
                }
                else if (args[i] == "-g2m")
                {
                    launchOrder.Add(new GotoMeetingLaunchInfo());
                }
                else if (args[i] == "-ica")
                {
                    i++;
                    bool isPreLaunch = false;
                    // -preLaunch is an optional marker between -ica and its id, so "-ica
                    // -preLaunch X" gives id X with IsPreLaunch set.
                    if (args[i] == "-preLaunch")
                    {
                        Tracer.Launch.Trace("ProcessCommandLine: Commandline has prelaunch tag");
                        isPreLaunch = true;
                        i++;
                    }
                    launchOrder.Add(new IcaLaunchInfo() { Id = args[i], IsPreLaunch = isPreLaunch });
                }
                else if (args[i] == "-content")
                {
                    i++;
                    lastContent = new ContentLaunchInfo() { Url = args[i] };
                    launchOrder.Add(lastContent);
                }
                else if (args[i] == "-ssoUrl")
                {
                    // The SSO URL attaches to the pending content entry only once. An -ssoUrl with
                    // nothing pending is consumed and ignored.
                    i++;
                    // the SSO url belongs to the preceding content launch
                    if (lastContent != null)
                    {
                        lastContent.SSOUrl = args[i];
                        lastContent = null;
                    }
                }
                else if (args[i] == "-offlinerade")
                {
                    i++;
                    launchOrder.Add(new RadeOfflineLaunchInfo() { Id = args[i] });
                }
                else if (args[i] == "-onlinerade")
                {
                    i++;
                    launchOrder.Add(new RadeOnlineLaunchInfo() { Id = args[i] });
                }
                else if (args[i] == "-file")
                {
                    i++;
                    // -file sets the command line, and a later -cmdline replaces it.
                    appCommandLine = args[i];
                }
                else if (args[i] == "-ObrotroID")
                {
                    i++;
                    obrotroId = args[i];
                }
                else if (args[i] == "-cmdline")
                {
                    // everything after -cmdline is the application command line
                    if (i + 1 < args.Count)
                        appCommandLine = Utils.ToArgList(args, i + 1);
                    // Parsing stops here, so flags after -cmdline belong to the application; an -s
                    // after it is not read as a store flag.
                    break;
                }
                else if (args[i] == "-vpn")
                {
                    i++;
                    vpnLaunchHint = args[i];
                }
                else if (!silent)
                {
                    // The first unknown token ends parsing with a usage message and a false
                    // result.
                    ShowUsageErrorMessage(args[i]);
                    return false;
                }
            }

            // GetProviderById may find nothing; the strategies that need a store then return
            // CouldNotFindStore.
            if (storeId != null)
                store = state.GetProviderById(storeId);

            // Flags such as -file or -s alone are not enough, because something must be
            // launchable.
            if (launchOrder.Count == 0)
            {
                if (!silent)
                    ShowUsageErrorMessage(null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the offending parameter, or null when no launch type was given, and shows a generic
        /// internal-error message.
        /// </summary>
        private static void ShowUsageErrorMessage(string parameter)
        {
            Tracer.Launch.Error("A usage error occured when launching this app. The issue was with parameter {0}", parameter);
            MessageBoxProvider.ShowTopMost(CommonResource.LaunchFailedInternalError, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Base for one launch strategy. Subclasses override the four-argument DoLaunch. The
        /// five-argument overload drops the reconnect action unless it is overridden, and among the
        /// subclasses here only IcaLaunchInfo does so.
        /// </summary>
        public abstract class LaunchInfo
        {
            internal abstract LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine);
            internal virtual LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine, ReconnectAction icaReconnectAction)
            {
                return DoLaunch(store, state, obrotroId, appCommandLine);
            }
        }

        /// <summary>
        /// Ignores the store and the ids and passes only the application command line on.
        /// </summary>
        public class GotoMeetingLaunchInfo : LaunchInfo
        {
            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine)
            {
                return GoToMeetingLaunch.Launch(appCommandLine);
            }
        }

        //ICA legacy file  Born file launch for using -ica in the  launch url. 
        public class IcaLaunchInfo : LaunchInfo
        {
            /// <summary>
            /// The token that follows -ica, or that follows -preLaunch when the marker is present.
            /// </summary>
            public string Id { get; set; }

            public bool IsPreLaunch { get; set; }

            /// <summary>
            /// Routes the four-argument call through the five-argument one with no reconnect
            /// action.
            /// </summary>
            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine)
            {
                return DoLaunch(store, state, obrotroId, appCommandLine, null);
            }

            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine, ReconnectAction icaReconnectAction)
            {
                // Without a resolved store, the ICA launch is not attempted. CouldNotFindStore
                // lets LaunchImpl try the next strategy or show the store-not-found message.
                if (store != null)
                    return ICARunner.Launch(store, state, Id, obrotroId, appCommandLine, icaReconnectAction, IsPreLaunch);
                return LaunchResult.CouldNotFindStore;
            }
        }

        public class RadeOnlineLaunchInfo : LaunchInfo
        {
            public string Id { get; set; }

            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine)
            {
                // Same store rule as the ICA strategy: without a resolved store, no launch is
                // attempted.
                if (store != null)
                    return RadeLaunch.LaunchOnline(store, Id, obrotroId, appCommandLine);
                return LaunchResult.CouldNotFindStore;
            }
        }
        //offline rade lanuch
        public class RadeOfflineLaunchInfo : LaunchInfo
        {
            public string Id { get; set; }

            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine)
            {
                // When offline apps are treated as online, the id is first converted to its
                // within-provider form and a store is needed. The offline path uses Id unchanged
                // and takes no store.
                if (Config.TreatOfflineAppsAsOnline)
                {
                    Tracer.Launch.Trace("Downgrade OfflineRade to OnlineRade");
                    string id = ResourceUtils.IdWithinProviderFromRID(Id);
                    if (store != null)
                        return RadeLaunch.LaunchOnline(store, id, obrotroId, appCommandLine);
                    return LaunchResult.CouldNotFindStore;
                }
                else
                {
                    return RadeLaunch.LaunchOffline(Id, appCommandLine);
                }
            }
        }
       
        /// <summary>
        /// Opens published content with the shell.
        /// Also handles content SSO when an SSO url is supplied.
        /// </summary>
        public class ContentLaunchInfo : LaunchInfo
        {
            /// <summary>
            /// The target taken from the argument after -content; SSO may replace it, and
            /// GotoAssist handling may extend it with query arguments.
            /// </summary>
            public string Url { get; set; }

            /// <summary>
            /// Set only by an -ssoUrl that directly follows this entry's -content.
            /// </summary>
            public string SSOUrl { get; set; }

            internal override LaunchResult DoLaunch(IProvider store, IGlobalState state, string obrotroId, string appCommandLine)
            {
                //this created a new url to launch...
                string finalUrl = Url;

                // The SSO step runs only when a URL was attached. Its outcome maps to Cancelled,
                // CouldNotContactStore, or a replaced target URL.
                if (!string.IsNullOrEmpty(SSOUrl))
                {
                    //Perform Content SSO
                    Tracer.Launch.Trace(TraceKind.Info, "Content SSO URL provided: " + SSOUrl);
                    try
                    {
                        //setup the connection for the sso request
                        IAuthManagerConnection connection = AuthManager.CreateConnection();

                        BasicDeliveryWebService basicService = new BasicDeliveryWebService();
                        AuthenticatingDeliveryWebService auth = new AuthenticatingDeliveryWebService(connection, basicService);

                        // A GET to the SSO URL that carries the content URL as its request
                        // content.
                        DSWebRequest request = new DSWebRequest(new Uri(SSOUrl));
                        request.Method = HttpMethod.Get;
                        request.Content = finalUrl;

                        // this authenticates (etc)
                        var response = auth.SendAndReceive(request, true, "Content SSO", store.ConfigURL);
                        // On 200 the response body is the replacement URL; a cancelled request and
                        // any other status end this strategy early.
                        if (response.Status == System.Net.HttpStatusCode.OK)
                        {
                            // Branch for API response
                            Encoding encoding = GetEncodingFromContentType(response.ContentType);

                            // The body is decoded with the header's charset, or UTF-8 when none is
                            // given, and the whole text becomes the URL.
                            StreamReader sr = new StreamReader(new MemoryStream(response.Content), encoding);
                            finalUrl = sr.ReadToEnd();

                            Tracer.Launch.Trace(TraceKind.Info, "Content SSO replacement url is: " + finalUrl);
                            //this may fail in an old webforms store that doesnt support the method - logging an error is pointless in the normal operation
                            try
                            {
                                // redirectUrl starts as the SSO result, so if the call leaves it
                                // untouched or throws, finalUrl stays the SSO result.
                                string redirectUrl = finalUrl;
                                auth.GenerateTrampolineUrlForAuth(finalUrl, true, store.ConfigURL, ref redirectUrl);
                                finalUrl = redirectUrl;
                                Tracer.Launch.Trace(TraceKind.Info, "Trampoline url from AuthMan: " + redirectUrl);
                            }
                            catch (Exception e)
                            {
                                // Logged only at info level and not treated as a failure; the SSO
                                // URL is used as it is.
                                Tracer.Launch.Trace(TraceKind.Info, "Call to GenerateTrampolineUrlForAuth returned exception, api may not be supported Error:" + e.Message);
                            }
                        }
                        else if (response.WasCancelled)
                        {
                            Tracer.Launch.Trace(TraceKind.Warning, "Launch cancelled " + response.Status);
                            return LaunchResult.Cancelled;
                        }
                        else
                        {
                            // Any other status maps to CouldNotContactStore, which lets LaunchImpl
                            // try the next strategy or show the store-unreachable message.
                            Tracer.Launch.Trace(TraceKind.Warning, "Content SSO failed server returned " + response.Status);
                            return LaunchResult.CouldNotContactStore;
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Launch.Error(ex, "Content SSO failed, abort");
                        return LaunchResult.CouldNotContactStore;
                    }
                }

                // The user and system arguments below are added only for a resource whose keywords
                // carry the marker.
                if (state != null)
                {
                    IResource resource = state.Resources.FirstOrDefault(rr => rr.RID == obrotroId);

                    //is this our special 'obrotro vendor appid' magic for the goto (assist)...
                    if (resource != null && resource.Keywords != null && resource.Keywords.Contains("IsGotoAssist;"))
                    {
                        // Keywords are searched as a substring, so the marker must appear with its
                        // trailing semicolon.
                        try
                        {
                            //is there a corp we can talk to?
                            if (state.Providers != null && state.Providers.Count > 0)
                            {
                                // User info comes from the first provider only.
                                UserInfo info = state.Providers[0].GetUserInfo(true);
                                    
                                //add email, first_name and lastname 
                                if (info != null)
                                {
                                    if (!string.IsNullOrEmpty(info.DisplayName))
                                    {
                                        string first = "";
                                        string last = info.DisplayName;

                                        // Splits at the first space: a display name "A B C" gives
                                        // first "A" and last "B C", and a single word becomes the
                                        // last name with an empty first name.
                                        int spaceIndex = info.DisplayName.IndexOf(' ');
                                        if (spaceIndex != -1)
                                        {
                                            first = info.DisplayName.Substring(0, spaceIndex);
                                            last = info.DisplayName.Substring(spaceIndex + 1);
                                        }

                                        finalUrl = AddArg(finalUrl, "first_name", first);
                                        finalUrl = AddArg(finalUrl, "last_name", last);
                                    }
                                    if (!string.IsNullOrEmpty(info.EmailAddress))
                                    {
                                        finalUrl = AddArg(finalUrl, "email", info.EmailAddress);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are only logged, and the system details below are still
                            // added.
                            Tracer.Launch.Error(ex, "Error getting user info");
                        }

                        // Reports the version of the entry assembly, meaning the running
                        // executable.
                        AssemblyName receiverAssemblyName = Assembly.GetEntryAssembly().GetName();

                        // These three arguments are added whether or not user info was found.
                        finalUrl = AddArg(finalUrl, "source[OS]", Environment.OSVersion.VersionString);
                        finalUrl = AddArg(finalUrl, "source[Computer Name]", Environment.MachineName);
                        finalUrl = AddArg(finalUrl, "source[Receiver]", receiverAssemblyName.Version.ToString());
                    }
                }

                //now process the actual url - check its safety etc
                if (IsWebUrl(finalUrl))
                {
                    // Absolute http or https URLs need PublishSafeContent. Anything else, such as
                    // a file path or another scheme, needs PublishUnsafeContent.
                    if (Config.PublishSafeContent)
                    {
                        ProcessStartInfo procStartInfo = new ProcessStartInfo(finalUrl);
                        procStartInfo.UseShellExecute = true;
                        // Opened through the shell; the returned process is not kept or waited on.
                        Process.Start(procStartInfo);
                    }
                    else
                    {
                        //let the user know that it should work but the admin has it disabled...
                        MessageBox.Show(string.Format(CommonResource.DisabledPublishedContent, finalUrl), CommonResource.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return LaunchResult.Cancelled; // Don't say Success if not launched
                    }
                }
                else if (Config.PublishUnsafeContent)
                {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo(finalUrl);
                    procStartInfo.UseShellExecute = true;
                    Process.Start(procStartInfo);
                }
                else
                {
                    //let the user know that it should work but the admin has it disabled...
                    MessageBox.Show(string.Format(CommonResource.DisabledPublishedContent, finalUrl), CommonResource.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    // Cancelled makes LaunchImpl stop trying other strategies and show no second
                    // failure dialog after this message.
                    return LaunchResult.Cancelled;
                }

                // Success means the shell was asked to open the target, not that the content
                // actually loaded.
                return LaunchResult.Success;
            }

            private static bool IsWebUrl(string url)
            {
                Uri uri;
                return Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }

            private static string AddArg(string url, string name, string value)
            {
                name = HttpUtility.UrlEncode(name);
                value = HttpUtility.UrlEncode(value);
                int index = url.IndexOf('?');
                if (index == -1)
                    url += '?';
                else
                    url += '&';
                return url + name + "=" + value;
            }
        }

        /// <summary>
        /// Callback passed from Launch down to the ICA strategy only, with the store and an
        /// internal name.
        /// </summary>
        public delegate ReconnectStatus ReconnectAction(IProvider store, string internalName);
    }
}
