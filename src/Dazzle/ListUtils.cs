using System;
using System.Collections.Generic;
using System.Linq;

namespace Dazzle {
	public static class ListUtils {
		/// <summary>
		/// Makes the list hold the items of the source, in their order.
		/// </summary>
		public static void ReplaceContents<T>(IList<T> target, IEnumerable<T> source) {
			// The source is read once up front, so it may be lazy or even the target itself.
			List<T> items = source.ToList();
			while (target.Count > items.Count) {
				target.RemoveAt(target.Count - 1);
			}
			for (int i = 0; i < items.Count; i++) {
				if (i == target.Count) {
					target.Add(items[i]);
				} else if (!EqualityComparer<T>.Default.Equals(target[i], items[i])) {
					target[i] = items[i];
				}
			}
		}

		/// <summary>
		/// Removes the items of the target that 'owned' picks and the source lacks, replaces each item
		/// that matches a source item with merge(old, new), and adds the others (in 'order' when given).
		/// </summary>
		public static void UpdateList<T>(IList<T> target, IEnumerable<T> source, Func<T, T, bool> match,
			Func<T, bool> owned, Func<T, T, T> merge, IComparer<T> order = null) {
			List<T> items = source.ToList();
			// Walks backwards so RemoveAt does not shift items still to visit.
			for (int i = target.Count - 1; i >= 0; i--) {
				T old = target[i];
				// Items that 'owned' rejects stay even when the source lacks them.
				if (owned(old) && !items.Any(n => match(old, n))) {
					target.RemoveAt(i);
				}
			}
			foreach (T item in items) {
				int index = IndexOf(target, old => match(old, item));
				if (index >= 0) {
					T merged = merge(target[index], item);
					// Assigned only when merge returns something different, so observers see no
					// needless change.
					if (!EqualityComparer<T>.Default.Equals(merged, target[index])) {
						target[index] = merged;
					}
				} else if (order == null) {
					target.Add(item);
				} else {
					int at = 0;
					// The new item goes before the first item that orders after it, so equal items
					// keep arrival order.
					while (at < target.Count && order.Compare(target[at], item) <= 0) {
						at++;
					}
					target.Insert(at, item);
				}
			}
		}

		private static int IndexOf<T>(IList<T> list, Func<T, bool> predicate) {
			for (int i = 0; i < list.Count; i++) {
				if (predicate(list[i])) return i;
			}
			return -1;
		}

		public static bool MatchString(string a, string b) {
			return string.Equals(a, b);
		}

		/// <summary>
		/// Used as 'owned', this makes every item removable when the source lacks it.
		/// </summary>
		public static Func<T, bool> MisMatchAll<T>() {
			return item => true;
		}

		/// <summary>
		/// Used as 'merge', this keeps the target's item, so matches are never replaced.
		/// </summary>
		public static Func<T, T, T> MergeOrig<T>() {
			return (oldItem, newItem) => oldItem;
		}
	}
}
