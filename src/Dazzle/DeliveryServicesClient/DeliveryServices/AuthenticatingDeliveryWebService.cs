/*
 * Sends delivery service requests in two steps: the sign-in connection authenticates the request
 * first, then the plain HTTP sender sends it.
 */
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.Model.Authentication;

namespace Dazzle.DeliveryServicesClient.DeliveryServices {
	/// <summary>
	/// Sends requests that the sign-in connection has authenticated.
	/// </summary>
	public class AuthenticatingDeliveryWebService {
		private readonly IAuthManagerConnection connection;
		private readonly BasicDeliveryWebService basic;

		public AuthenticatingDeliveryWebService(IAuthManagerConnection connection, BasicDeliveryWebService basic) {
			this.connection = connection;
			this.basic = basic;
		}

		public DSWebResponse SendAndReceive(DSWebRequest request, bool allowCredUi, string description, string storeUrl) {
			// The order matters, because the connection must get the request before it is sent.
			// allowCredUi is passed on to the connection.
			connection.Authenticate(request, allowCredUi, storeUrl);
			return basic.SendAndReceive(request);
		}

		public void GenerateTrampolineUrlForAuth(string url, bool allowCredUi, string storeUrl, ref string redirectUrl) {
			// The ref argument is always overwritten with the connection's result, and its
			// incoming value is not read.
			redirectUrl = connection.GenerateTrampolineUrl(url, allowCredUi, storeUrl);
		}
	}
}
