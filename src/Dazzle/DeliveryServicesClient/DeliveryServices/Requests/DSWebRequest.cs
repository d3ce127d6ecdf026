/*
 * Describes a request to send: a URI fixed at construction, GET (the default) or POST, and an
 * optional text body.
 */
using System;

namespace Dazzle.DeliveryServicesClient.DeliveryServices.Requests {
	public enum HttpMethod { Get, Post }

	public class DSWebRequest {
		public DSWebRequest(Uri uri) {
			Uri = uri;
		}

		public Uri Uri { get; private set; }
		public HttpMethod Method { get; set; }
		public string Content { get; set; }
	}
}
