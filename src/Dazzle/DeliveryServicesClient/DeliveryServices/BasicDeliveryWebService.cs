/*
 * Sends a DSWebRequest with HttpWebRequest and reads the whole answer into memory as a
 * DSWebResponse. An HTTP error status comes back like a success instead of being thrown, so
 * callers must check Status.
 */
using System.IO;
using System.Net;
using System.Text;

using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;

namespace Dazzle.DeliveryServicesClient.DeliveryServices {
	/// <summary>
	/// Sends a request over HTTP and returns the answer, an HTTP error status included.
	/// A failure to get any answer throws the WebException.
	/// </summary>
	public class BasicDeliveryWebService {
		public DSWebResponse SendAndReceive(DSWebRequest request) {
			HttpWebRequest http = (HttpWebRequest)WebRequest.Create(request.Uri);
			http.Method = request.Method == HttpMethod.Get ? "GET" : "POST";
			Utils.UpdateUserAgent(http, true);
			// A body is written only for POST. Content is sent as UTF-8, and its length is given
			// in bytes, so "é" counts as 2.
			if (request.Method != HttpMethod.Get && request.Content != null) {
				byte[] body = Encoding.UTF8.GetBytes(request.Content);
				http.ContentLength = body.Length;
				using (Stream stream = http.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
			}

			HttpWebResponse response;
			try {
				response = (HttpWebResponse)http.GetResponse();
			} catch (WebException e) when (e.Response is HttpWebResponse) {
				response = (HttpWebResponse)e.Response;
			}
			using (response)
			using (MemoryStream content = new MemoryStream()) {
				response.GetResponseStream().CopyTo(content);
				return new DSWebResponse {
					Status = response.StatusCode,
					ContentType = response.ContentType,
					Headers = response.Headers,
					Content = content.ToArray(),
				};
			}
		}
	}
}
