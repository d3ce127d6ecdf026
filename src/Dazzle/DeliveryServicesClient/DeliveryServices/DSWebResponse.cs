/*
 * Carries a complete HTTP answer: its status, content type, headers and the body as bytes.
 */
using System.Net;

namespace Dazzle.DeliveryServicesClient.DeliveryServices {
	public class DSWebResponse {
		public HttpStatusCode Status { get; set; }
		public string ContentType { get; set; }
		public WebHeaderCollection Headers { get; set; }
		public byte[] Content { get; set; }
		public bool WasCancelled { get; set; }
	}
}
