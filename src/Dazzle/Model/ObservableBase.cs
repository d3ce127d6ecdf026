using System.ComponentModel;
using System.Xml;

namespace Dazzle.Model {
	/// <summary>
	/// Base for observable model objects; dependent property names are raised through a
	/// PropertyChangeBlock.
	/// </summary>
	public abstract class ObservableBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged for the name and, through OnPropertyChanges, for the names that depend on it;
		/// each name once.
		/// </summary>
		protected void NotifyPropertyChanged(string name) {
			// A fresh block per outer call tracks every name raised from OnPropertyChanges, so
			// chains of dependent names end even when they loop.
			new PropertyChangeBlock(this).NotifyPropertyChanged(name);
		}

		/// <summary>
		/// Raises this one name only, with no dependents and no once-per-block check.
		/// </summary>
		protected void NotifyPropertyChanged_NoCheck(string name) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		internal void RaisePropertyChanged(PropertyChangeBlock block, string name) {
			// The name is raised before its dependents are visited.
			NotifyPropertyChanged_NoCheck(name);
			OnPropertyChanges(ref block, name);
		}

		/// <summary>
		/// Called for each changed name: notify the names that depend on it through the block.
		/// </summary>
		protected virtual void OnPropertyChanges(ref PropertyChangeBlock block, string name) {
		}

		protected static bool Eq(string a, string b) {
			return string.Equals(a, b);
		}

		public virtual void DbDumpChild(XmlElement parent, string options) {
			// The child element is named after the runtime type, so each subclass gets its own
			// tag.
			DbDumpSelf(Utils.AppendChild(parent, GetType().Name), options);
		}

		public virtual void DbDumpSelf(XmlElement e, string options) {
		}
	}
}
