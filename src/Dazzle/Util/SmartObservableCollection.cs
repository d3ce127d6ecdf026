using System.Collections.ObjectModel;

namespace Dazzle.Util {
	/// <summary>
	/// Adds no members, so it behaves exactly as ObservableCollection&lt;T&gt;.
	/// </summary>
	public class SmartObservableCollection<T> : ObservableCollection<T> {
	}
}
