/*
 * Checks RadeUtils against registry entries and package folders made under TempDir. Offline apps
 * are written at the OfflineApps key path that RadePnaDLL reads. Installed streamed apps are
 * written under the Uninstall key with ObrotroID and RadePackage. Each package folder holds a
 * <name>.profile file. The shared Profile has a version 7 target limited to language 0C0C and a
 * version 9 target with no language list, and the tests expect version 9 to be the one picked.
 */
using System.IO;
using System.Linq;

using Xunit;

using Dazzle.Model;
using Dazzle.ResourceProvider;
using Dazzle.Streaming;

namespace Dazzle.Tests {
	public class RadeTests : TestBase {
		private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

		// A target in another language, then one for every OS code and language.
		private static readonly string Profile = "<Profile><Target><OSes>" + AllOSes() + "</OSes><Languages>0C0C</Languages><Ver>7</Ver></Target>"
			+ "<Target><OSes>" + AllOSes() + "</OSes><Ver>9</Ver></Target></Profile>";

		private static string AllOSes() {
			// Produces twelve OS elements, Enum 1 through 12, each with a ServicePacks mask of all
			// 32 bits set.
			return string.Concat(Enumerable.Range(1, 12).Select(os => "<OS><Enum>" + os + "</Enum><ServicePacks>0xFFFFFFFF</ServicePacks></OS>"));
		}

		/// <summary>
		/// Returns the folder, not the profile path, so callers that need the file add name.profile
		/// themselves.
		/// </summary>
		private string Package(string name, string profile) {
			string folder = Directory.CreateDirectory(Path.Combine(TempDir, name)).FullName;
			File.WriteAllText(Path.Combine(folder, name + ".profile"), profile);
			return folder;
		}

		/// <summary>
		/// Uses the same three value names as OfflineApp in LaunchTests. FriendlyName is built from
		/// the rid, which OfflineAppDataIsFoundByRid checks.
		/// </summary>
		private static void Offline(string rid, string folder) {
			string key = @"Software\Obrotro\Streaming\OfflineApps\" + rid;
			SetValue(key, "PackageLocation", folder);
			SetValue(key, "InitialApp", "app.exe");
			SetValue(key, "FriendlyName", "App " + rid);
		}

		/// <summary>
		/// The rid also fills the fourth argument, the one ResourceModelTests reads back as
		/// FriendlyName. registryKey goes in the eighth argument, and every other argument is null
		/// or false.
		/// </summary>
		private static LocalResource Resource(string rid, SubscriptionState state = SubscriptionState.Subscribed, string registryKey = null) {
			return new LocalResource(null, rid, state, rid, null, null, null, registryKey, null, false, false, null);
		}

		[Fact]
		public void LocalVersionIsThatOfTheTargetForThisMachine() {
			Offline("s@@app", Package("app", Profile));
			Offline("s@@bad", Package("bad", "not xml"));
			// Worked cases: a readable profile gives 9, the version of the target without a
			// language; a profile that is not XML gives -1; a rid with no offline entry gives 0.
			Assert.Equal(9, RadeUtils.GetLocalVersion(Resource("s@@app")));
			Assert.Equal(-1, RadeUtils.GetLocalVersion(Resource("s@@bad")));
			Assert.Equal(0, RadeUtils.GetLocalVersion(Resource("s@@none")));
		}

		[Fact]
		public void NetworkVersionIsReadFromTheInstalledAppsPackage() {
			SetValue(Uninstall + "net", "ObrotroID", "s@@net");
			SetValue(Uninstall + "net", "RadePackage", Path.Combine(Package("net", Profile), "net.profile"));
			SetValue(Uninstall + "far", "ObrotroID", "s@@far");
			SetValue(Uninstall + "far", "RadePackage", Path.Combine(TempDir, "unreachable", "far.profile"));
			// The app is found through the uninstall entry whose ObrotroID matches. A RadePackage
			// in a folder that is never created must give 0.
			Assert.Equal(9, RadeUtils.GetNetworkVersion("s@@net", false));
			Assert.Equal(0, RadeUtils.GetNetworkVersion("s@@far", false));
		}

		[Fact]
		public void OfflineAppDataIsFoundByRid() {
			string folder = Package("word", Profile);
			Offline("s@@word", folder);
			Assert.True(RadeUtils.GetOfflineAppData("s@@word", out string profile, out string initialApp, out string friendlyName));
			Assert.Equal(Path.Combine(folder, "word.profile"), profile);
			Assert.Equal("app.exe", initialApp);
			Assert.Equal("App s@@word", friendlyName);
			// The out values must come from the entry's PackageLocation plus word.profile, its
			// InitialApp and its FriendlyName, and a rid with no entry must give false.
			Assert.False(RadeUtils.GetOfflineAppData("s@@other", out profile, out initialApp, out friendlyName));
		}

		[Fact]
		public void CleanupRemovesOfflineAppsNoLongerSubscribedOrDeployedOffline() {
			// plain has no @@ in its rid. Package strips every @, so the folders are
			// sunsubscribed, sonline, skept and plain.
			foreach (string rid in new[] { "s@@unsubscribed", "s@@online", "s@@kept", "plain" }) {
				Offline(rid, Package(rid.Replace("@", ""), Profile));
			}
			SetValue(Uninstall + "kept", "RadeDeploy", "true");
			SetValue(Uninstall + "online", "RadeDeploy", "false");

			// Expected outcome: s@@kept and plain stay, though plain has no uninstall key.
			// s@@unsubscribed goes: its state is None even though its key kept has RadeDeploy
			// true. s@@online goes because its key has RadeDeploy false.
			RadeUtils.CleanupUnreferencedPackages(new[] {
				Resource("s@@unsubscribed", SubscriptionState.None, "kept"),
				Resource("s@@online", SubscriptionState.Subscribed, "online"),
				Resource("s@@kept", SubscriptionState.Subscribed, "kept"),
				Resource("plain"),
			}, RadeUtils.GetOfflineAppData());

			Assert.Equal(new[] { "plain", "s@@kept" }, RadeUtils.GetOfflineAppData().Keys.Select(k => k.ToString()).OrderBy(k => k));
		}
	}
}
