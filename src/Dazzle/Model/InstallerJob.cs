/*
 * Holds only the Status enum, and its only value, None, is what StoreResource.Install returns.
 */
namespace Dazzle.Model {
	public class InstallerJob {
		public enum Status { None }
	}
}
