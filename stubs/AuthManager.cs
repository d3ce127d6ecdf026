// Stand-in for the sign-in service (Dazzle.Model.Authentication): its connection adds no credentials
// to a request and returns a trampoline URL unchanged.
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;

namespace Dazzle.Model.Authentication {
	public static class AuthManager {
		public static IAuthManagerConnection CreateConnection() {
			return new AnonymousConnection();
		}

		private sealed class AnonymousConnection : IAuthManagerConnection {
			public void Authenticate(DSWebRequest request, bool allowCredUi, string storeUrl) {
			}

			public string GenerateTrampolineUrl(string url, bool allowCredUi, string storeUrl) {
				return url;
			}
		}
	}
}
