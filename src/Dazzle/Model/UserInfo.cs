/*
 * The display name and email address of a user, as IProvider.GetUserInfo returns them.
 */
namespace Dazzle.Model {
	public class UserInfo {
		public string DisplayName { get; set; }
		public string EmailAddress { get; set; }
	}
}
