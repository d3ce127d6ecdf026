/*
 * Checks how each kind of launch ends, as a LaunchResult, and what command lines it leaves in the
 * text StubLog returns. Most tests build a GlobalState with StateWithStore, take its StoreProvider
 * with StoreOf, and call DoLaunch on one of Program's launch-info objects. The registry values
 * written with SetValue and SetDazzle choose the path a launch takes, so they are written before
 * the DoLaunch call they are meant to affect. An empty StubLog is used as the sign that a launch
 * ran no command.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using Xunit;

using Dazzle.Launcher;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.Tests {
	public class LaunchTests : TestBase {
		/// <summary>
		/// Builds a new state and store on every call, so each ICA test starts from the same store.
		/// The rid joins the store's ID with id through RIDFromParts, preLaunch becomes
		/// IsPreLaunch, and cmdline and reconnect are passed on as given, with reconnect null
		/// unless a test supplies one.
		/// </summary>
		private LaunchResult IcaLaunch(string id, string cmdline = null, bool preLaunch = false, Program.ReconnectAction reconnect = null) {
			GlobalState state = StateWithStore();
			StoreProvider store = StoreOf(state);
			return new Program.IcaLaunchInfo { Id = id, IsPreLaunch = preLaunch }
				.DoLaunch(store, state, ResourceUtils.RIDFromParts(store.ID, id), cmdline, reconnect);
		}

		[Fact]
		public void IcaLaunchStartsTheClientOnTheAppsIcaFile() {
			// The command line given to DoLaunch must appear after InitialProgram=#notepad,
			// prefixed by LongCommandLine=.
			Assert.Equal(LaunchResult.Success, IcaLaunch("notepad", "/tmp/notes.txt"));
			Assert.Contains("InitialProgram=#notepad LongCommandLine=/tmp/notes.txt", StubLog("InitialProgram"));
		}

		[Fact]
		public void IcaLaunchWithoutTheClientIsMissingSoftware() {
			// The path under TempDir is never created by this test, so the launch must return
			// MissingSoftware instead of Success.
			SetDazzle("ObrotroICAPath", Path.Combine(TempDir, "none"));
			Assert.Equal(LaunchResult.MissingSoftware, IcaLaunch("notepad"));
		}

		[Fact]
		public void IcaLaunchOfAnAppTheStoreNoLongerHasIsAppRemoved() {
			// The id gone is not expected in the store's list, so the launch must end AppRemoved,
			// and StubLog must be empty, so a removed app logs no command.
			Assert.Equal(LaunchResult.AppRemoved, IcaLaunch("gone"));
			Assert.Equal("", StubLog());
		}

		[Fact]
		public void PreLaunchHidesTheStatusIndicator() {
			Assert.Equal(LaunchResult.Success, IcaLaunch("notepad", preLaunch: true));
			// The token after icaclient is taken as the path of the ICA file written for the
			// launch, and \S+ stops at the first space. The pre-launch flag must put
			// HideStatusIndicator=1 on the line just before InitialProgram.
			string icaFile = Regex.Match(StubLog("icaclient"), @"icaclient (\S+)").Groups[1].Value;
			Assert.Contains("\nHideStatusIndicator=1\nInitialProgram=#notepad", File.ReadAllText(icaFile));
		}

		[Fact]
		public void ReconnectToARunningAppSucceedsWithoutStartingTheClient() {
			string asked = null;
			// The callback receives the store and the app name. Answering Connected must give
			// Success with nothing logged, and the name asked for must be the app id notepad.
			Assert.Equal(LaunchResult.Success, IcaLaunch("notepad", reconnect: (store, name) => {
				asked = name;
				return ReconnectStatus.Connected;
			}));
			Assert.Equal("notepad", asked);
			Assert.Equal("", StubLog());
		}

		[Fact]
		public void PublishedDesktopIsNotStartedFromWithinItself() {
			// PublishedName names the app being launched and the reconnect fails, so the launch
			// must end PassthroughClientError.
			SetDazzle("PublishedName", "notepad");
			Assert.Equal(LaunchResult.PassthroughClientError, IcaLaunch("notepad", reconnect: (store, name) => ReconnectStatus.Failed));
		}

		[Fact]
		public void CancelMarksTheLaunchCancelledAndClosesItsNotification() {
			using (LaunchProgressUI progress = new LaunchProgressUI("s@@notepad")) {
				progress.Show();
				// The test takes the largest key as the id of the notification Show opened.
				uint id = AppReceiverDLL.OpenNotifications.Keys.Max();
				// Cancelling that id must set Cancelled on the progress window and remove the key
				// from OpenNotifications.
				Program.CancelLaunch(id);
				Assert.True(progress.Cancelled);
				Assert.False(AppReceiverDLL.OpenNotifications.ContainsKey(id));
			}
		}

		[Fact]
		public void GoToMeetingStartsFromItsActiveVersionFolder() {
			Program.GotoMeetingLaunchInfo goToMeeting = new Program.GotoMeetingLaunchInfo();
			// With no uninstall entry or version written yet, the launch must return Error.
			Assert.Equal(LaunchResult.Error, goToMeeting.DoLaunch(null, null, null, "join 123"));

			// Worked case: the uninstall string points into folder 100, which holds only
			// G2MUninstall.exe, while ActiveVersion is 120. Success therefore needs g2mstart.exe
			// to be found in folder 120, beside the uninstaller's folder, and not in the
			// uninstaller's own folder.
			string uninstaller = Path.Combine(TempDir, "GoTo Meeting", "100", "G2MUninstall.exe");
			string starter = Path.Combine(TempDir, "GoTo Meeting", "120", "g2mstart.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(uninstaller));
			Directory.CreateDirectory(Path.GetDirectoryName(starter));
			File.WriteAllText(uninstaller, "");
			File.Copy(Path.Combine(StubsDir, "g2mstart.exe"), starter);
			SetValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GoToMeeting", "UninstallString", uninstaller + " /uninstall");
			SetValue(@"Software\Obrotro\GotoMeeting", "ActiveVersion", 120);

			// The arguments join 123 must follow g2mstart.exe in the logged command.
			Assert.Equal(LaunchResult.Success, goToMeeting.DoLaunch(null, null, null, "join 123"));
			Assert.Contains("g2mstart.exe join 123", StubLog("g2mstart.exe"));
		}

		/// <summary>
		/// Writes an offline-app entry for rid at the OfflineApps key path that RadePnaDLL
		/// enumerates, with PackageLocation, InitialApp and FriendlyName, and a pkg folder under
		/// TempDir holding pkg.profile. It returns that profile's path. Every call uses the same
		/// pkg folder.
		/// </summary>
		private string OfflineApp(string rid) {
			string folder = Directory.CreateDirectory(Path.Combine(TempDir, "pkg")).FullName;
			File.WriteAllText(Path.Combine(folder, "pkg.profile"), "<Profile/>");
			string key = @"Software\Obrotro\Streaming\OfflineApps\" + rid;
			SetValue(key, "PackageLocation", folder);
			SetValue(key, "InitialApp", "word.exe");
			SetValue(key, "FriendlyName", "Word");
			return Path.Combine(folder, "pkg.profile");
		}

		[Fact]
		public void OfflineStreamedAppStartsOnItsLocalPackage() {
			string profile = OfflineApp("s@@word");
			// A rid with an offline entry must start the client on its profile path, then its
			// InitialApp word.exe, then the command line -x.
			Assert.Equal(LaunchResult.Success, new Program.RadeOfflineLaunchInfo { Id = "s@@word" }.DoLaunch(null, null, "s@@word", "-x"));
			Assert.Contains("streamingclient " + profile + " word.exe -x", StubLog("streamingclient"));
			// s@@other has no entry, so the result must be NotDownloaded.
			Assert.Equal(LaunchResult.NotDownloaded, new Program.RadeOfflineLaunchInfo { Id = "s@@other" }.DoLaunch(null, null, "s@@other", null));
		}

		[Fact]
		public void OnlineStreamedAppStartsOnTheRemotePackage() {
			StoreProvider store = StoreOf(StateWithStore());
			string rid = ResourceUtils.RIDFromParts(store.ID, "word");
			string package = OfflineApp("s@@unused");
			// The uninstall entry ties the store's rid to a package through ObrotroID and
			// RadePackage. OfflineApp is called only to create the profile file that RadePackage
			// names.
			SetValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\word", "ObrotroID", rid);
			SetValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\word", "RadePackage", package);

			Assert.Equal(LaunchResult.Success, new Program.RadeOnlineLaunchInfo { Id = "word" }.DoLaunch(store, null, null, null));
			Assert.Contains("streamingclient " + package, StubLog("streamingclient"));

			// This rid has no offline entry, unlike s@@word above. With TreatOfflineAppsAsOnline
			// set, the offline launch must still succeed on the remote package, with -y appended.
			SetDazzle("TreatOfflineAppsAsOnline", "true");
			Assert.Equal(LaunchResult.Success, new Program.RadeOfflineLaunchInfo { Id = rid }.DoLaunch(store, null, null, "-y"));
			Assert.Contains("streamingclient " + package + " -y", StubLog(" -y"));
		}

		[Fact]
		public void FileTypeSwitchOpensOpenWithOnlyWhenAnotherHandlerIsUnchosen() {
			// The change to PATH holds for the whole test process from here on.
			Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			// Clears .dzt from the merged ClassesRoot view, without throwing if the key is absent,
			// so no OpenWithProgIds entry is left from earlier.
			Registry.ClassesRoot.DeleteSubKeyTree(".dzt", false);
			string file = Path.Combine(TempDir, "notes.dzt");
			SetValue(@"Software\Classes\.dzt", "", "Dazzle.dzt");
			// While Dazzle.dzt is the only handler, FTASwitch must return false.
			Assert.False(Program.FTASwitch(file));

			// Once another ProgId is listed under OpenWithProgIds, FTASwitch must return true, run
			// the Open With dialog on the file through rundll32, and record DazzleFTAChoice under
			// the user's .dzt class key.
			using (RegistryKey other = Registry.ClassesRoot.CreateSubKey(@".dzt\OpenWithProgIds")) {
				other.SetValue("Other.dzt", "");
			}
			Assert.True(Program.FTASwitch(file));
			Assert.Contains("rundll32.exe shell32.dll,OpenAs_RunDLL " + file, StubLog("rundll32.exe"));
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.dzt")) {
				Assert.NotNull(key.GetValue("DazzleFTAChoice"));
			}

			// A repeat call returns false, and so does a call after the Explorer choice names
			// Other.dzt. The single rundll32 match then shows that the dialog ran once in all four
			// calls.
			Assert.False(Program.FTASwitch(file));
			SetValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.dzt", "ProgId", "Other.dzt");
			Assert.False(Program.FTASwitch(file));
			Assert.Single(Regex.Matches(StubLog(), "rundll32"));
		}

		[Fact]
		public void SessionControlRunsTheIcaClient() {
			StoreProvider store = StoreOf(StateWithStore());
			// Each session call must log one icaclient line, in call order, with the user and
			// domain after -user and -domain.
			store.DisconnectAllUserSessions();
			store.DisconnectUserSessions("ann", "corp");
			store.LogoffUserSessions();
			Assert.Equal(new[] { "icaclient -disconnect", "icaclient -disconnect -user ann -domain corp", "icaclient -logoff" },
				StubLog().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
		}
	}
}
