/*
 * Holds what providers and factories share: the resource and provider lists with lookups by id,
 * the dispatcher and the passthrough helper.
 */
using System.Collections.Generic;

namespace Dazzle.Model {
	public interface IGlobalState {
		IList<IResource> Resources { get; }
		IList<IProvider> Providers { get; }
		IDispatcherWrapper Dispatcher { get; }
		IPassthroughHelper PassthroughHelper { get; }

		IResource GetResourceById(string rid);
		IProvider GetProviderById(string id);
	}
}
