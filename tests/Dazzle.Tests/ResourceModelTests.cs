/*
 * Exercises the model types one at a time, with the asserts serving as worked examples of each
 * rule. Examples include how OrderMarker strings grow, how a resource's state survives a merge,
 * and how settings under a store's service record shape shortcut paths and names. Values are
 * mostly built in memory. Some tests take resources from the store through DataResource, so their
 * expected names and categories are the ones that store holds. The image cache test writes files
 * under Config.ImageCacheDir.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;

using Xunit;

using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.Tests {
	public class ResourceModelTests : TestBase {
		[Fact]
		public void OrderMarkersSortAndFitBetweenNeighbours() {
			// Next raises a final digit (1 gives 2) but appends 1 after a letter (z gives z1).
			Assert.Equal("2", new OrderMarker("1").Next.Text);
			Assert.Equal("z1", new OrderMarker("z").Next.Text);
			// Between gives the midpoint 2 for 1 and 3. For the adjacent 1 and 2 it only has to
			// land strictly between them.
			Assert.Equal("2", OrderMarker.Between(new OrderMarker("1"), new OrderMarker("3")).Text);
			OrderMarker between = OrderMarker.Between(new OrderMarker("1"), new OrderMarker("2"));
			Assert.True(between.CompareTo(new OrderMarker("1")) > 0 && between.CompareTo(new OrderMarker("2")) < 0);
			// A prefix sorts before its longer form, and a finite marker, even z, sorts before
			// Infinity.
			Assert.True(new OrderMarker("a").CompareTo(new OrderMarker("ab")) < 0);
			Assert.True(new OrderMarker("z").CompareTo(OrderMarker.Infinity) < 0);
			// Between a last marker and Infinity must give a finite marker above the last one.
			// This is checked for a digit, a letter, and a letter followed by a digit.
			foreach (string last in new[] { "5", "z", "z1" }) {
				OrderMarker after = OrderMarker.Between(new OrderMarker(last), OrderMarker.Infinity);
				Assert.True(after.CompareTo(new OrderMarker(last)) > 0 && after.CompareTo(OrderMarker.Infinity) < 0, last + " < " + after);
			}
		}

		[Fact]
		public void ClientTypesParseAndTurnRadeIntoItsDeployment() {
			// Parse trims the spaces and drops both the empty entry and the repeated ica30.
			// ToExtensionClientTypes keeps the order and turns rade into radeOffline for true and
			// radeOnline for false.
			ClientTypes types = ClientTypes.Parse(" ica30, rade,,ica30");
			Assert.Equal(new[] { "ica30", "rade" }, types);
			Assert.Equal("ica30,radeOffline", types.ToExtensionClientTypes(true));
			Assert.Equal("ica30,radeOnline", types.ToExtensionClientTypes(false));
		}

		[Fact]
		public void DetailsFlagsListTheSingleBitsSet() {
			// Flags must split the combined value into its single-bit members. List equality is
			// ordered, so Icon16 must come first.
			Assert.Equal(new List<Details> { Details.Icon16, Details.Icon48 }, (Details.Icon16 | Details.Icon48).Flags());
		}

		[Fact]
		public void PromptModeIsParsedFromTheFirstValue() {
			// Only the first element counts, so FreeTrial followed by x still parses. None maps to
			// NoPrompt, and an unknown word or an empty array both give null.
			var trace = DB.Tracer.Misc;
			Assert.Equal(ObrotroOnlinePromptMode.NoPrompt, ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(new[] { "None" }, trace));
			Assert.Equal(ObrotroOnlinePromptMode.FreeTrial, ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(new[] { "FreeTrial", "x" }, trace));
			Assert.Equal(ObrotroOnlinePromptMode.Corporate, ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(new[] { "Corporate" }, trace));
			Assert.Null(ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(new[] { "Other" }, trace));
			Assert.Null(ObrotroOnlinePromptModeParser.ParseFromDescriptionFieldProperty(new string[0], trace));
		}

		[Fact]
		public void ServerStateSurvivesSavingAndReadingBack() {
			// The prompt mode and keywords are changed before saving, so the copy must carry these
			// new values. The other asserted values are what DataResource's notepad already holds.
			StoreResource original = DataResource(StoreOf(StateWithStore()), "notepad");
			original.ObrotroOnlinePromptMode = ObrotroOnlinePromptMode.Corporate;
			original.Keywords = "IsGotoAssist;";
			// The test sets the id attribute itself. SaveServerStateToXml fills the rest, and the
			// constructor reads it back against the same provider, which must give the same RID.
			XmlElement saved = new XmlDocument().CreateElement("resource");
			saved.SetAttribute("id", "notepad");
			original.SaveServerStateToXml(saved);

			StoreResource copy = new StoreResource((StoreProvider)original.Provider, saved);
			Assert.Equal(original.RID, copy.RID);
			Assert.Equal("Notepad", copy.FriendlyName);
			Assert.Equal("Edits text files", copy.Description);
			Assert.Equal(ServerSubscriptionState.Subscribed, copy.ServerState);
			Assert.Equal(new[] { "Office\\Tools" }, copy.PublishedCategories);
			Assert.Equal("Editors", copy.StartmenuFolder);
			Assert.True(copy.ShowOnDesktop);
			Assert.Equal(ObrotroOnlinePromptMode.Corporate, copy.ObrotroOnlinePromptMode);
			Assert.Equal("IsGotoAssist;", copy.Keywords);
			Assert.Equal(new OrderMarker("1"), copy.ServerSideDisplayOrder);
			Assert.Equal(original.ExtensionClientTypes, copy.ExtensionClientTypes);
		}

		private static LocalResource Local(string name, SubscriptionState state) {
			return new LocalResource(null, "s@@app", state, name, null, null, null, null, null, false, false, null);
		}

		[Fact]
		public void MergeFromNewerVersionKeepsATransitionState() {
			// A resource mid-transition (Subscribing) keeps its own state when merged with a newer
			// Subscribed copy, but takes the newer name. One in None takes the newer Subscribed
			// state.
			LocalResource subscribing = Local("Old", SubscriptionState.Subscribing);
			subscribing.MergeFromNewerVersion(Local("New", SubscriptionState.Subscribed));
			Assert.Equal(SubscriptionState.Subscribing, subscribing.State);
			Assert.Equal("New", subscribing.FriendlyName);

			LocalResource settled = Local("Old", SubscriptionState.None);
			settled.MergeFromNewerVersion(Local("New", SubscriptionState.Subscribed));
			Assert.Equal(SubscriptionState.Subscribed, settled.State);
		}

		[Fact]
		public void RevokedAppThatIsSubscribedShowsRevokedWhileSubscribed() {
			LocalResource subscribed = Local("App", SubscriptionState.Subscribed);
			// The ServerState setter depends on the local state. Revoked reads back as
			// RevokedWhileSubscribed on a Subscribed resource, and as plain Revoked on a resource
			// in None.
			subscribed.ServerState = ServerSubscriptionState.Revoked;
			Assert.Equal(ServerSubscriptionState.RevokedWhileSubscribed, subscribed.ServerState);

			LocalResource other = Local("App", SubscriptionState.None);
			other.ServerState = ServerSubscriptionState.Revoked;
			Assert.Equal(ServerSubscriptionState.Revoked, other.ServerState);
		}

		[Fact]
		public void ShortcutPathsAndNamesFollowTheStoreSettings() {
			// The settings live under the Properties key of service record sr1, and they are
			// written before ServiceRecordId is assigned.
			string settings = @"Software\Obrotro\Receiver\SR\Store\sr1\Properties";
			SetValue(settings, "StartMenuRootUnderPrograms", "Startup\\Apps");
			SetValue(settings, "UseCategoryAsStartMenuPath", "true");
			SetValue(settings, "EnableStartMenuFolder", "true");
			SetValue(settings, "DesktopRoot", "Desk:top");
			SetValue(settings, "UseDifferentPathsforStartmenuAndDesktop", "true");
			SetValue(settings, "UseCategoryAsDesktopPath", 1);
			StoreProvider store = StoreOf(StateWithStore());
			store.ServiceRecordId = "sr1";
			StoreResource notepad = DataResource(store, "notepad");

			// Worked cases: the root Startup\Apps becomes Apps, followed by the category
			// Office\Tools and the folder Editors. DesktopRoot Desk:top becomes Desktop.
			Assert.Equal("Apps\\Office\\Tools\\Editors", notepad.RelativePathUnderProgramsMenu());
			Assert.Equal("Desktop\\Office\\Tools", notepad.RelativePathUnderDesktop());
			// The four format slots take Notepad, Test store, the category with its backslash
			// turned into a dash, and the category's last segment. An empty format gives just the
			// name Paint.
			Assert.Equal("Notepad (Test store) Office-Tools Tools", ResourceUtils.ShortcutName(notepad, "{0} ({1}) {2} {3}"));
			Assert.Equal("Paint", ResourceUtils.ShortcutName(DataResource(store, "paint"), ""));
			// Only a numeric suffix in parentheses is stripped: (2) goes and (x) stays.
			Assert.Equal("Notepad", ResourceUtils.RemoveNumberPartOfShortcutName("Notepad (2)"));
			Assert.Equal("Notepad (x)", ResourceUtils.RemoveNumberPartOfShortcutName("Notepad (x)"));

			SetValue(settings, "UseDifferentPathsforStartmenuAndDesktop", "false");
			// The same sr1 is assigned again after the setting changes, and with separate paths
			// off the desktop path must stay Desktop\Office\Tools.
			store.ServiceRecordId = "sr1";
			Assert.Equal("Desktop\\Office\\Tools", notepad.RelativePathUnderDesktop());
		}

		[Fact]
		public void DBProgressFollowsItsResourceState() {
			LocalResource resource = Local("App", SubscriptionState.None);
			// The progress must follow state changes made after it was built: Subscribed gives in
			// progress at 50, and None gives not in progress at 0.
			DBProgress progress = new DBProgress(resource);
			resource.State = SubscriptionState.Subscribed;
			Assert.True(progress.InProgress);
			Assert.Equal(50.0, progress.Percentage);
			resource.State = SubscriptionState.None;
			Assert.False(progress.InProgress);
			Assert.Equal(0.0, progress.Percentage);
		}

		[Fact]
		public void ImageFileCacheKeepsImagesUntilFlushed() {
			// Put takes raw bytes or a Bitmap and returns the path of the file it wrote. Get
			// either returns that path or reports it through a bool with an out value.
			string png = ImageFileCache.Put("k1", File.ReadAllBytes(Path.Combine(DataDir, "notepad_32.png")));
			string bmp;
			using (Bitmap image = new Bitmap(4, 4)) {
				bmp = ImageFileCache.Put("k2", image);
			}
			Assert.Equal(Config.ImageCacheDir, Path.GetDirectoryName(png));
			Assert.Equal(png, ImageFileCache.Get("k1"));
			Assert.True(ImageFileCache.Get("k2", out string data) && data == bmp && File.Exists(bmp));

			// After Flush, k1 is unknown and its file is deleted.
			ImageFileCache.Flush();
			Assert.Null(ImageFileCache.Get("k1"));
			Assert.False(File.Exists(png));
		}
	}
}
