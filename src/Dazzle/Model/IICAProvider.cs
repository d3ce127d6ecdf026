/*
 * Returns a resource's ICA file as text and gives the URL it used through url.
 */
namespace Dazzle.Model {
	public interface IICAProvider {
		string GetICAFile(string resourceId, string retryKey, bool allowCredUi, out string url, bool isRequestForPreLaunch);
	}
}
