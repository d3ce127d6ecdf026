/*
 * An ObservableCollection that remembers its owner; code outside the class cannot change the
 * owner.
 */
using System.Collections.ObjectModel;

namespace Dazzle.Model {
	public class OwnedObservableCollection<TOwner, T> : ObservableCollection<T> {
		public OwnedObservableCollection(TOwner owner) {
			Owner = owner;
		}

		public TOwner Owner { get; private set; }
	}
}
