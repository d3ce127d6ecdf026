/*
 * Declares no members, so implementing it adds no obligations.
 */
namespace Dazzle.Model {
	public interface IResourceViewModel {
	}
}
