/*
 * Reports the passthrough client status and the published app name, and whether an app may be
 * launched.
 */
namespace Dazzle.Model {
	public interface IPassthroughHelper {
		bool IsPassthroughClient { get; }
		string PublishedAppName { get; }

		bool IsAppLaunchAllowed(string internalName);
	}
}
