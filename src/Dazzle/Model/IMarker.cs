/*
 * Declares no members, so a type that implements it takes on no contract.
 */
namespace Dazzle.Model {
	public interface IMarker {
	}
}
