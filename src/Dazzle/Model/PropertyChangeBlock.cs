using System.Collections.Generic;

namespace Dazzle.Model {
	/// <summary>
	/// One round of property change notifications of an object: each name is raised once.
	/// </summary>
	public sealed class PropertyChangeBlock {
		private readonly ObservableBase owner;
		private readonly HashSet<string> raised = new HashSet<string>();

		internal PropertyChangeBlock(ObservableBase owner) {
			this.owner = owner;
		}

		public void NotifyPropertyChanged(string name) {
			// HashSet.Add returns false for a name already raised in this block, which stops
			// repeats and cycles.
			if (raised.Add(name)) {
				owner.RaisePropertyChanged(this, name);
			}
		}
	}
}
