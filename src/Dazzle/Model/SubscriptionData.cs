/*
 * An empty class that implements the equally empty ISubscriptionData interface.
 */
namespace Dazzle.Model {
	public class SubscriptionData : ISubscriptionData {
	}
}
