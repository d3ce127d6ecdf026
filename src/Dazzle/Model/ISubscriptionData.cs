/*
 * Declares no members; the SubscriptionData class, which is also empty, implements it.
 */
namespace Dazzle.Model {
	public interface ISubscriptionData {
	}
}
