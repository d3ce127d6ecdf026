/*
 * Reads version numbers from streaming package profile XML files, for packages stored on this
 * machine and for packages at their remote location, and deletes stored packages that are no
 * longer kept. Stored entries come from a native enumeration, keyed by a case-insensitive RID. A
 * stored entry's folder leads to a profile path, and GetVersion loads that profile from disk or
 * over HTTP and returns the Ver of the first Target whose OS, service pack and language match this
 * machine. The OS code and service-pack bit are fixed once in the static constructor, while the
 * user language is refreshed on each uncached read. Versions are cached per profile path until
 * ClearVersionCache; 0 means absent or unreachable, and -1 means an unreadable profile or no
 * matching target.
 */
namespace Dazzle.Streaming
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Xml;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Net;
    using Dazzle.Model;
    using Dazzle.Install;
    using Dazzle.DB;
    using Dazzle.Install.Env;

    /// <summary>
    /// All state is static and shared by every caller in the process: the OS code, the service-pack
    /// mask, the last read user language and the version cache.
    /// </summary>
    public static class RadeUtils
    {
        /// <summary>
        /// Runs once before first use, so LocalOSID and the service-pack mask describe the machine
        /// as it was at that moment for the rest of the process.
        /// </summary>
        static RadeUtils()
        {
            versionCache = new Dictionary<string, int>();

            int sp;
            LocalOSID = GetLocalOSCode(out sp);
            if (sp > 0)
            {
                // Encodes the service pack as a single bit so a profile's hex mask can list
                // several packs: SP1 gives 0x1, SP2 gives 0x2 and SP3 gives 0x4. With no service
                // pack the value is 0, and because any mask ANDed with 0 equals 0, every mask then
                // matches.
                LocalOSServicePack_Encoded = (uint)(1 << (sp - 1));
            }
            else
            {
                LocalOSServicePack_Encoded = 0;
            }
            Tracer.Rade.Trace("Local OS ServicePack encoded={0}", LocalOSServicePack_Encoded);
        }

        /// <summary>
        /// Takes a fresh offline snapshot and passes fromCache false, so the profile is reread
        /// instead of served from the cache.
        /// </summary>
        internal static int GetLocalVersion(IResource resource)
        {
            // This method returns the version of the instance of the resource on the machine.
            return GetLocalVersion(resource, GetOfflineAppData(), false);
        }

        /// <summary>
        /// Looks up the RID case-insensitively in the snapshot, turns the package folder into a
        /// profile path and reads its version. Returns 0 when no snapshot was obtained or the RID
        /// is absent, and -1 from GetVersion when the profile can't be read or has no matching
        /// target.
        /// </summary>
        internal static int GetLocalVersion(IResource resource, Dictionary<ustring, OfflineAppData> offlineInfo, bool fromCache)
        {
            if (offlineInfo == null)
            {
                return 0;
            }

            using (Tracer.Rade.Block("GetLocalVersion {0}", resource))
            {
                string rid = resource.RID;

                if (!offlineInfo.ContainsKey(new ustring(rid)))
                {
                    Tracer.Rade.Trace("could not read version. Treat as not present (v=0)");
                    return 0;
                }

                OfflineAppData item = offlineInfo[new ustring(rid)];
                // GetProfilePath gives null when the folder holds no profile, and GetVersion turns
                // that into 0.
                int v = GetVersion(GetProfilePath(item.LocalPackageFolder), fromCache);
                Tracer.Rade.Trace("return {0}", v);
                return v;
            }
        }

        /// <summary>
        /// Prefers a profile named after the folder itself, e.g. C:\Pkgs\App1 gives
        /// C:\Pkgs\App1\App1.profile. Otherwise it takes the first file ending in .profile, in the
        /// order Directory.GetFiles returns them. Returns null when neither exists or the folder
        /// can't be listed; that error is only logged.
        /// </summary>
        private static string GetProfilePath(string packageFolder)
        {
            string profilePath = Path.Combine(packageFolder, Path.GetFileName(packageFolder) + ".profile");
            if (File.Exists(profilePath))
            {
                return profilePath;
            }

            string found = null;
            try
            {
                foreach (string file in Directory.GetFiles(packageFolder))
                {
                    if (file.EndsWith(".profile"))
                    {
                        found = file;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "GetProfilePath");
            }

            return found;
        }

        /// <summary>
        /// Any location starting with http, including https, is fetched over the web instead of
        /// through a file share. A null location throws here.
        /// </summary>
        internal static bool IsWebPackage(string remotePackageLocation)
        {
            return remotePackageLocation.StartsWith("http");
        }

        /// <summary>
        /// With fromCache false the profile is always reread and the cache entry overwritten, so
        /// later cached calls see the fresh value. A failed read (-1) is cached like any other
        /// result and stays until ClearVersionCache or another uncached read.
        /// </summary>
        internal static int GetVersion(string profilePath, bool fromCache)
        {
            using (Tracer.Rade.Block("GetVersion {0}", profilePath))
            {
                if (profilePath == null)
                {
                    return 0;
                }

                if (!fromCache || !versionCache.TryGetValue(profilePath, out int v))
                {
                    v = GetVersionUncached(profilePath);
                    versionCache[profilePath] = v;
                }

                return v;
            }
        }

        /// <summary>
        /// Loads the profile and returns the Ver of the first matching Target. It returns -1 on any
        /// load or parse failure, for an unknown local OS, or when no target matches.
        /// </summary>
        private static int GetVersionUncached(string profilePath)
        {
            // Set here because GetVersionIfTargetMatches compares target languages against this
            // field; it stays 0 until the first uncached read.
            UserLocalLanguageID = OsUtils.GetUserDefaultLangID();

            try
            {
                // load profile localted in App Dir
                XmlDocument doc = new XmlDocument
                {
                    XmlResolver = null,
                };

                // The document was given no resolver, so external DTDs or entities that the
                // profile references are not fetched during Load.
                try
                {
                    if (IsWebPackage(profilePath))
                    {
                        HttpWebRequest profileRequest = (HttpWebRequest)WebRequest.Create(profilePath);
                        Utils.UpdateUserAgent(profileRequest, false);
                        using (HttpWebResponse profileResponse = (HttpWebResponse)profileRequest.GetResponse())
                        {
                            // Error statuses normally arrive as a WebException from GetResponse
                            // and are handled below; this check rejects any other non-200 status
                            // that arrives without an exception.
                            if (profileResponse.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception("GetVersion: HTTP error: " + profileResponse.StatusCode);
                            }

                            doc.Load(profileResponse.GetResponseStream());
                            profileResponse.Close();
                        }
                    }
                    else
                    {
                        doc.Load(profilePath);
                    }
                }
                catch (Exception e)
                {
                    // an error status comes as a WebException that holds the response
                    (e as WebException)?.Response?.Close();
                    Tracer.Rade.Error(e, "Profile load failed for {0}", profilePath);
                    // A profile that can't be fetched or parsed yields -1, which is kept apart
                    // from the 0 used for a missing package.
                    return -1;
                }

                // check for each target version.
                if (LocalOSID == RadeOSCode.TGTOS_UNKNOWN)
                {
                    // With an unknown OS no target can match, so the targets are not examined at
                    // all.
                    return -1;
                }

                // GetElementsByTagName searches the whole document, so Target elements at any
                // depth count, in document order. The first match wins even if a later target has
                // a higher Ver.
                XmlNodeList targets = doc.GetElementsByTagName("Target");
                foreach (XmlNode node in targets)
                {
                    int v = GetVersionIfTargetMatches((XmlElement)node);
                    if (v != -1)
                    {
                        return v;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "GetVersion failed: Path: {0}", profilePath);
            }

            return -1;
        }

        /// <summary>
        /// Checks one Target in three stages: OS and service pack, then language, then Ver. A
        /// failed stage returns -1. It expects OSes/OS elements with Enum (a decimal OS code) and
        /// ServicePacks (a hex mask, optional 0x prefix), a comma-separated hex Languages list and
        /// a decimal Ver. A missing OSes element throws on use and ends in the outer catch as -1.
        /// </summary>
        private static int GetVersionIfTargetMatches(XmlElement targetEl)
        {
            try
            {
                // Validate OS first
                XmlElement osEl = GetChildByName(targetEl, "OSes");
                bool foundOsMatch = false;

                // Only the first entry whose code equals LocalOSID decides. The loop breaks there
                // whether or not its mask fits, so a later entry for the same OS is never looked
                // at.
                foreach (XmlNode o in osEl.GetElementsByTagName("OS"))
                {
                    XmlElement se = (XmlElement)o;
                    string os = GetValueFromElement(se, "Enum");
                    string sp = GetValueFromElement(se, "ServicePacks");

                    try
                    {
                        // A non-numeric Enum, a missing ServicePacks element (null sp) or a
                        // malformed mask throws here and skips only this entry.
                        RadeOSCode oscode = (RadeOSCode)int.Parse(os);
                        sp = sp.Trim();
                        if (sp.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            sp = sp.Substring(2);
                        }

                        // Example: mask 0x6 with SP2 (encoded 0x2) gives 0x6 & 0x2 = 0x2, which is
                        // a match. With SP1 (0x1) it gives 0, which is no match.
                        uint i = uint.Parse(sp, System.Globalization.NumberStyles.HexNumber);
                        if (oscode == LocalOSID)
                        {
                            if ((i & LocalOSServicePack_Encoded) == LocalOSServicePack_Encoded)
                            {
                                Tracer.Rade.Trace(TraceKind.Info, "Found matching OS entry {0} sp {1}", os, sp);
                                foundOsMatch = true;
                            }
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // failed to parse OSEnum value
                        Tracer.Rade.Trace("failed to parse OSEnum value: {0} skip", os);
                    }
                }

                if (!foundOsMatch)
                {
                    return -1;
                }

                // Validate Language.
                string langs = GetValueFromElement(targetEl, "Languages");

                // An absent or empty Languages element makes the target apply to every user
                // language.
                if (langs == null || langs == string.Empty)
                {
                    Tracer.Rade.Trace(TraceKind.Info, "single entry for all languages");
                }
                else
                {
                    // Each entry is hex without a 0x prefix; HexNumber allows surrounding spaces.
                    // An entry that can't be parsed is logged and skipped.
                    string[] languages = langs.Split(new char[] { ',' });
                    bool foundLanguageMatch = false;
                    foreach (string l in languages)
                    {
                        // each language
                        try
                        {
                            uint lcid = uint.Parse(l, System.Globalization.NumberStyles.HexNumber);
                            // A zero sublanguage marks a neutral entry, which matches on primary
                            // language alone: entry 9 matches a user language of 0x409 or 0x809,
                            // since both mask to 9 under 0x3FF. Any other entry must equal the
                            // full LANGID, so 409 matches only 0x409.
                            if (SUBLANGID(lcid) == 0)
                            {
                                // its 0x00nnnnnn. if nnnnnnn matches Neutral building block, its a match
                                if (PRIMARYLANGID(lcid) != PRIMARYLANGID(UserLocalLanguageID))
                                {
                                    continue;
                                }

                                foundLanguageMatch = true;
                                Tracer.Rade.Trace(TraceKind.Info, "Found matching lang entry {0}", lcid);
                                break;
                            }
                            else
                            {
                                // specific language. Must match
                                if (lcid == UserLocalLanguageID)
                                {
                                    Tracer.Rade.Trace(TraceKind.Info, "Found matching lang entry {0}", lcid);
                                    foundLanguageMatch = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Rade.Error(e, "Error matching lang {0}", l);
                        }
                    }

                    if (!foundLanguageMatch)
                    {
                        return -1;
                    }
                }

                // get version
                string ver = GetValueFromElement(targetEl, "Ver");
                if (ver != null)
                {
                    // A non-numeric Ver throws and returns -1 through the outer catch; a missing
                    // Ver element also gives -1.
                    int v = int.Parse(ver);
                    Tracer.Rade.Trace(TraceKind.Info, "Version is {0}", v);
                    return v;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                Tracer.Rade.Error(e, "Error parsing rade target");
                return -1;
            }
        }

        /// <summary>
        /// A Windows LANGID keeps the primary language in its low 10 bits and the sublanguage in
        /// the bits above them; e.g. 0x0409 gives primary 0x09 and sublanguage 0x01.
        /// </summary>
        private static uint PRIMARYLANGID(uint langcode)
        {
            return langcode & 0x3FF;
        }

        private static uint SUBLANGID(uint langcode)
        {
            return langcode >> 10;
        }

        /// <summary>
        /// Maps the Windows version number, the workstation flag and the bitness to a RadeOSCode,
        /// and passes the service pack number out for the constructor's mask. Major 5 gives 2000
        /// for minor 0, 2003 for minor 2 and XP for any other minor. Major 6 gives Win7 or 2008 R2
        /// for minor 1, and Vista or 2008 for other minors. Any major above 6 is treated as the
        /// Vista or 2008 family, so profiles must list those codes to match newer systems.
        /// </summary>
        private static RadeOSCode GetLocalOSCode(out int servicePack)
        {
            // Check the OS Version
            bool isWorkstation;
            OsUtils.GetExtendedOSInfo(out isWorkstation, out servicePack);
            bool is64Bit = OsUtils.Is64BitMachine();
            Tracer.Rade.Trace("LocalOS (Raw) OS = {0}:{1} isWS={2} sp={3} 64bit={4}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, isWorkstation, servicePack, is64Bit);
            RadeOSCode ret;
            if (Environment.OSVersion.Version.Major == 5)
            {
                if (Environment.OSVersion.Version.Minor == 0)
                {
                    ret = RadeOSCode.TGTOS_WINDOWS_2000_PRO;
                }
                else if (Environment.OSVersion.Version.Minor == 2)
                {
                    if (is64Bit)
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_2003_64;
                    }
                    else
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_2003;
                    }
                }
                else
                {
                    if (is64Bit)
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_XP_PRO_64;
                    }
                    else
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_XP_PRO;
                    }
                }
            }
            else if (Environment.OSVersion.Version.Major == 6)
            {
                if (Environment.OSVersion.Version.Minor == 1)
                {
                    if (isWorkstation)
                    {
                        if (is64Bit)
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_WIN7_64;
                        }
                        else
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_WIN7;
                        }
                    }
                    else
                    {
                        if (is64Bit)
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_2008_64_R2;
                        }
                        else
                        {
                            Tracer.Rade.Error("Error determining OS version. Found 2008 R2 32bit. Treat as Win7");
                            ret = RadeOSCode.TGTOS_WINDOWS_WIN7;
                        }
                    }
                }
                else
                {
                    if (isWorkstation)
                    {
                        if (is64Bit)
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_VISTA_64;
                        }
                        else
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_VISTA;
                        }
                    }
                    else
                    {
                        if (is64Bit)
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_2008_64;
                        }
                        else
                        {
                            ret = RadeOSCode.TGTOS_WINDOWS_2008;
                        }
                    }
                }
            }
            else if (Environment.OSVersion.Version.Major > 6)
            {
                if (isWorkstation)
                {
                    if (is64Bit)
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_VISTA_64;
                    }
                    else
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_VISTA;
                    }
                }
                else
                {
                    if (is64Bit)
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_2008_64;
                    }
                    else
                    {
                        ret = RadeOSCode.TGTOS_WINDOWS_2008;
                    }
                }
            }
            else
            {
                // Any major version below 5 lands here, and UNKNOWN later makes every uncached
                // version read return -1.
                Log.Write(EventLogEntryType.Warning, CommonResource.LogMsgFailedToDetermineOS);
                Tracer.Rade.Error("Failed to determine OS");
                ret = RadeOSCode.TGTOS_UNKNOWN;
            }
            Tracer.Rade.Trace("LocalOS (Processed) OSCode = {0}", ret);
            return ret;
        }

        /// <summary>
        /// Follows the names as a path of direct children, taking the first child element with each
        /// exact, case-sensitive name; e.g. (e, "A", "B") returns the first B under the first A.
        /// Returns null as soon as a step is missing, and e itself when no names are given.
        /// </summary>
        private static XmlElement GetChildByName(XmlElement e, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                bool childFound = false;
                for (XmlNode n = e.FirstChild; n != null; n = n.NextSibling)
                {
                    if (n is XmlElement && ((XmlElement)n).Name == names[i])
                    {
                        e = (XmlElement)n;
                        childFound = true;
                        break;
                    }
                }

                if (!childFound)
                {
                    return null;
                }
            }

            return e;
        }

        /// <summary>
        /// Null means the element is absent, while an empty element gives an empty string;
        /// InnerText joins all descendant text.
        /// </summary>
        private static string GetValueFromElement(XmlElement e, params string[] names)
        {
            e = GetChildByName(e, names);
            if (e == null)
            {
                return null;
            }

            return e.InnerText;
        }

        /// <summary>
        /// Get the offline packages info.
        /// </summary>
        internal static Dictionary<ustring, OfflineAppData> GetOfflineStatus()
        {
            // Gets the offline packages.
            Dictionary<ustring, OfflineAppData> offlineApps = new Dictionary<ustring, OfflineAppData>();

            IntPtr offlineAppIntPtr;
            uint offlineAppCount;
            // The native call hands back offlineAppCount contiguous RADE_OFFLINE_APP structures. A
            // result of 0 means success; any other result returns an empty dictionary and frees
            // nothing.
            uint result = RadePnaDLL.RadePNA_OfflineAppsEnum(out offlineAppIntPtr, out offlineAppCount);

            if (result == 0)
            {
                IntPtr walkOfflineAppIntPtr = offlineAppIntPtr;
                // Each structure is copied into a managed object and its strings are read into
                // managed strings before the block is freed, so nothing built here points into
                // native memory afterwards.
                for (int i = 0; i < offlineAppCount; i++)
                {
                    RadePnaDLL.RADE_OFFLINE_APP offlineApp = new RadePnaDLL.RADE_OFFLINE_APP();

                    Marshal.PtrToStructure(walkOfflineAppIntPtr, offlineApp);
                    OfflineAppData fetchedOfflineAppData = new OfflineAppData();

                    fetchedOfflineAppData.Percentage = (int)offlineApp.dwDownloadPercent;

                    fetchedOfflineAppData.Rid = new ustring(Marshal.PtrToStringUni(offlineApp.pszBrowserName));
                    fetchedOfflineAppData.LocalPackageFolder = Marshal.PtrToStringUni(offlineApp.pszPkgLocation);

                    fetchedOfflineAppData.LicenseDaysLeft = (int)offlineApp.dwLicenseDaysLeft;
                    fetchedOfflineAppData.LicensePeriod = (int)offlineApp.dwLicensePeriod;

                    fetchedOfflineAppData.InitialApp = Marshal.PtrToStringUni(offlineApp.pszInitialApp);
                    fetchedOfflineAppData.FriendlyName = Marshal.PtrToStringUni(offlineApp.pszFriendlyName);

                    // Add throws when two entries share a RID regardless of case;
                    // GetOfflineAppData() turns such a failure into null.
                    offlineApps.Add(fetchedOfflineAppData.Rid, fetchedOfflineAppData);

                    // Point to the next element in the list.
                    walkOfflineAppIntPtr = (IntPtr)((long)walkOfflineAppIntPtr + Marshal.SizeOf(typeof(RadePnaDLL.RADE_OFFLINE_APP)));
                }

                RadePnaDLL.RadePNA_OfflineAppsFree(offlineAppIntPtr, offlineAppCount);
            }

            return offlineApps;
        }

        /// <summary>
        /// Gets remote package location
        /// </summary>
        /// <param name="RID">RID</param>
        /// <returns>Remote Package Location</returns>
        public static string GetRemotePackageLocation(string RID)
        {
            // The result serves both as the share to connect and, in GetNetworkVersion, directly
            // as the profile path given to GetVersion.
            return Installer.GetRadePackage(RID);
        }

        /// <summary>
        /// Get Offline App Data.
        /// </summary>
        /// <param name="RID"></param>
        /// <param name="profileLocation"></param>
        /// <param name="initialApp"></param>
        /// <param name="friendlyName"></param>
        /// <returns>Offline App Data</returns>
        public static bool GetOfflineAppData(string RID, out string profileLocation,
                                             out string initialApp, out string friendlyName)
        {
            // Takes a fresh native snapshot on each call. Unlike the parameterless overload,
            // enumeration errors reach the caller.
            Dictionary<ustring, OfflineAppData> offlineApps = RadeUtils.GetOfflineStatus();

            if (offlineApps.TryGetValue(new ustring(RID), out OfflineAppData packageFiles))
            {
                // profileLocation can be null even with a true result, when the package folder
                // holds no .profile file.
                profileLocation = GetProfilePath(packageFiles.LocalPackageFolder);
                initialApp = packageFiles.InitialApp;
                friendlyName = packageFiles.FriendlyName;
                return true;
            }
            profileLocation = null; initialApp = null; friendlyName = null;
            return false;
        }

        // This does not throw, it just returns null on error.
        internal static Dictionary<ustring, OfflineAppData> GetOfflineAppData()
        {
            Dictionary<ustring, OfflineAppData> offlineApps = null;
            try
            {
                offlineApps = GetOfflineStatus();
            }
            catch
            {
                Tracer.Rade.Error("GetOfflineStatus failed");
            }
            // Callers treat null as no information; GetLocalVersion then reports 0.
            return offlineApps;
        }

        /// <summary>
        /// Walks each stored entry whose RID contains @@. It deletes an entry only when the RID
        /// appears in resourcesToKeep and that resource is not both a registry-marked offline app
        /// and logically subscribed. Entries missing from the list are left in place, and so is
        /// every entry when the list is null.
        /// </summary>
        internal static void CleanupUnreferencedPackages(IEnumerable<IResource> resourcesToKeep, Dictionary<ustring, OfflineAppData> offlineData)
        {
            try
            {
                foreach (OfflineAppData d in offlineData.Values)
                {
                    if (DazzleRadeEntry(d))
                    {
                        bool found = false;
                        bool mustKeep = false;
                        if (resourcesToKeep != null)
                        {
                            foreach (IResource r in resourcesToKeep)
                            {
                                // ustring.Equals(string) lower-cases r.RID, so the match ignores
                                // case.
                                if (d.Rid.Equals(r.RID))
                                {
                                    found = true;
                                    if (IsOfflineRadeApp(r) && SubscriptionStateUtils.IsLogicallySubscribed(r.State))
                                    {
                                        mustKeep = true;
                                    }
                                    else
                                    {
                                        mustKeep = false;
                                    }
                                    break;
                                }
                            }
                        }

                        if (!mustKeep)
                        {
                            if (found)
                            {
                                Tracer.Rade.Trace(TraceKind.Info, "RadeDeploy entry {0} safe to remove", d.Rid);
                                DeleteRadeApplication(d);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including one from a null offlineData, ends the whole pass, and
                // later entries are not examined.
                Tracer.Rade.Error("UpdateJobs: Failed to talk to the streaming service");
            }
        }

        /// <summary>
        /// Only RIDs containing @@ count as entries that CleanupUnreferencedPackages may delete.
        /// </summary>
        private static bool DazzleRadeEntry(OfflineAppData d)
        {
            return d.Rid.ToString().Contains("@@");
        }

        /// <summary>
        /// Answers from the resource's registry key, not from the native offline list.
        /// </summary>
        internal static bool IsOfflineRadeApp(IResource r)
        {
            return Installer.GetRadeDeployApp_ByReg(r.LocalRegistryKey);
        }

        internal static bool IsOfflineRadeApp_ByReg(string reg)
        {
            return Installer.GetRadeDeployApp_ByReg(reg);
        }

        // delete the app.
        // This won't throw, only log the errors.
        private static void DeleteRadeApplication(OfflineAppData d)
        {
            try
            {
                // The RID passed is the lower-cased form held by ustring, not the casing the
                // native enumeration reported.
                RadePnaDLL.RadePNA_OfflineAppDelete(d.Rid.ToString());
            }
            catch (Exception e)
            {
                Tracer.Rade.NetworkError(e, "Remove Rade app failed");
            }
        }

        /// <summary>
        /// Return currently available version from the package.
        /// </summary>
        internal static int GetNetworkVersion(string rid, bool foreground)
        {
            using (Tracer.Rade.Block("GetNetworkVersion {0}", rid))
            {
                // Returns 0 before any profile is read when the package location is unknown or its
                // share can't be connected; web locations skip the share step.
                if (!ConnectToPackageShare(rid, foreground, false))
                {
                    return 0;
                }

                string profilePath = GetRemotePackageLocation(rid);
                // Uses the cache, so repeated checks of the same remote profile don't fetch it
                // again until ClearVersionCache runs.
                int v = GetVersion(profilePath, true);
                Tracer.Rade.Trace("return version={0}", v);
                return v;
            }
        }

        /// <summary>
        /// Connect to the share hosting the package.
        /// </summary>
        /// <param name="rid">RID</param>
        /// <param name="foreground">foreground behavior</param>
        /// <param name="force">connect even if already connected. (to refresh the existing connection if credentials are updated.)</param>
        /// <returns>true is package share is connected</returns>
        internal static bool ConnectToPackageShare(string rid, bool foreground, bool force)
        {
            // call API to get location of the package.
            string packages = GetRemotePackageLocation(rid);
            // Null or empty means no remote package is registered for the RID.
            if (string.IsNullOrEmpty(packages))
            {
                return false;
            }

            if (IsWebPackage(packages))
            {
                return true;
            }

            return NetworkShare.Connect(packages, foreground, force);
        }

        internal static void ClearVersionCache()
        {
            // After this, the next GetVersion call with fromCache true rereads each profile.
            versionCache.Clear();
        }

        /// <summary>
        /// The numbers are compared with the decimal Enum values in profile OS entries, so they
        /// must keep these values.
        /// </summary>
        private enum RadeOSCode
        {
            TGTOS_UNKNOWN = 0,
            TGTOS_WINDOWS_2000_PRO = 1,
            TGTOS_WINDOWS_XP_PRO = 2,
            TGTOS_WINDOWS_XP_PRO_64 = 3,
            TGTOS_WINDOWS_2003 = 4,
            TGTOS_WINDOWS_2003_64 = 5,
            TGTOS_WINDOWS_VISTA = 6,
            TGTOS_WINDOWS_VISTA_64 = 7,
            TGTOS_WINDOWS_2008 = 8,
            TGTOS_WINDOWS_2008_64 = 9,
            TGTOS_WINDOWS_WIN7 = 10,
            TGTOS_WINDOWS_WIN7_64 = 11,
            TGTOS_WINDOWS_2008_64_R2 = 12,
        }

        /// <summary>
        /// Both are set only in the static constructor.
        /// </summary>
        private static readonly uint LocalOSServicePack_Encoded;
        private static readonly RadeOSCode LocalOSID;

        private static uint UserLocalLanguageID = 0;

        /// <summary>
        /// Managed copy of one native offline entry. Rid comes from the structure's browser-name
        /// field and LocalPackageFolder from its package location.
        /// </summary>
        internal class OfflineAppData
        {
            public ustring Rid;
            public int Percentage;
            public string LocalPackageFolder;
            public int LicenseDaysLeft;
            public int LicensePeriod;
            public string InitialApp;
            public string FriendlyName;
        }

        /// <summary>
        /// Keyed by the exact profile path or URL string, so the same profile spelled with
        /// different case or separators gets separate entries.
        /// </summary>
        private static readonly IDictionary<string, int> versionCache;
    }

    // case-insensitive string
    class ustring
    {
        /// <summary>
        /// Lower-cases with the invariant culture so that equality and hashing ignore case in the
        /// same way; a null string throws here.
        /// </summary>
        internal ustring(string s)
        {
            this.s = s.ToLowerInvariant();
        }

        /// <summary>
        /// Accepts both a ustring and a plain string, so a ustring can be compared with a raw RID.
        /// The reverse, string.Equals called with a ustring, returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ustring)
            {
                return this.Equals(obj as ustring);
            }

            if (obj is string)
            {
                return this.Equals(obj as string);
            }
            return false;
        }

        public bool Equals(string other)
        {
            return other != null && other.ToLowerInvariant().Equals(this.s);
        }

        public bool Equals(ustring other)
        {
            return other != null && other.s == this.s;
        }

        /// <summary>
        /// Hashes the lower-cased text, which agrees with Equals(ustring) and lets ustring act as a
        /// dictionary key for RIDs.
        /// </summary>
        public override int GetHashCode()
        {
            return s.GetHashCode();
        }

        /// <summary>
        /// Returns the lower-cased form, not the text first passed in.
        /// </summary>
        public override string ToString()
        {
            return this.s;
        }

        private readonly string s;
    }
}
