// Stand-in for the sign-in service's connection (Dazzle.Model.Authentication): it is not rebuilt here.
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;

namespace Dazzle.Model.Authentication {
	public interface IAuthManagerConnection {
		void Authenticate(DSWebRequest request, bool allowCredUi, string storeUrl);
		string GenerateTrampolineUrl(string url, bool allowCredUi, string storeUrl);
	}
}
