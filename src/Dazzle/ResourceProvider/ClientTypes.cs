using System;
using System.Collections.Generic;
using System.Text;

namespace Dazzle.ResourceProvider {
	/// <summary>
	/// For Ica and Rdp there are no subtypes, but still we use a list to support the multi-selection in UI
	/// </summary>
	public class ClientTypes : List<string> {
		public const string Ica = "ica30";
		public const string Rdp = "rdp";
		public const string Rade = "rade"; // this will be overriden to RadeOffline/RadeOnline when installing a rade extension
		public const string GotoMeeting = "g2m";
		public const string GotoWebinar = "g2w";
		public const string GotoTraining = "g2t";
		public const string Content = "content"; //Rade content: not applicable for launching, but can be installed from Dazzle

		// Rade clients on the end point computers. ClientTypes displayed by Dazzle and resource service do not contain
		// there subclasses. Subtypes are added in CreateRadeResIds method when building CF and ExtensionInfo-based deployment

		public const string RadeOffline = "radeOffline";
		public const string RadeOnline = "radeOnline";

		// Android, iOs is both added in all strings and arrays. This is because appstore access 
		//will create these records dynamically
		public const string Android = "application/android";
		public const string iOS = "application/ios";

		/// <summary>
		/// The constructors call base.Add, so duplicates passed to them are kept; only later Add
		/// calls drop them.
		/// </summary>
		public ClientTypes(IEnumerable<string> types)	{
			if(types != null){
				foreach(var t in types){
					base.Add(t);
				}
			}
		}

		public ClientTypes(string type)	{
			base.Add(type);
		}

		public ClientTypes() {
		}

		/// <summary>
		/// Hides List.Add without overriding it: calls through a List&lt;string&gt; reference skip
		/// this duplicate check.
		/// </summary>
		public void Add(string type){
			if(!this.Contains(type)){
				base.Add(type);
			}
		}

		/// <summary>
		/// Converts client types to the format recognized by extension installers' inventory.xml
		/// </summary>
        public string ToExtensionClientTypes(bool supportsOffline)
        {
			IList<string> str = ToInstallerClientTypes(supportsOffline);
			return ListToCommaSeparatedString(str);
		}

		/// <summary>
		/// Converts client types to the array of string as recognized by extension installers' inventory.xml
		/// </summary>
		public IList<string> ToInstallerClientTypes(bool supportOffline)
		{
			List<string> tmp = new List<string>(this);
			for (int i = 0; i < tmp.Count; i++)
			{
				// Only the generic Rade entry is replaced, e.g. ["ica30","rade"] with offline
				// support gives ["ica30","radeOffline"].
				if (tmp[i] == Rade)
				{
					tmp[i] = supportOffline ? RadeOffline : RadeOnline;
				}
			}
			return tmp;
		}

		public static ClientTypes Parse(string s) {
			ClientTypes cts = new ClientTypes();
			// Entries are trimmed and empty ones skipped: " rdp, ,ica30 " gives [rdp, ica30]; a
			// null string throws.
			var arr = s.Split(new char[]{','});
			string at;
			foreach(var a in arr) {
				at = a.Trim();
				if(!string.IsNullOrEmpty(at)) {
					cts.Add(at);
				}
			}
			return cts;
		}

		static string ListToCommaSeparatedString(IList<string> str){
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < str.Count; i++) {
				if (i != 0)	{
					sb.Append(',');
				}
				sb.Append(str[i]);
			}
			return sb.ToString();
		}

		public override string ToString(){
			return ListToCommaSeparatedString(this);
		}

		public override bool Equals(object obj) {
			return Equals(obj as ClientTypes);
		}

		public bool Equals(ClientTypes other) {
			if(other==null) return false;
			if(Count != other.Count) return false;
			for(int i=0; i<Count; ++i) {
				// Order matters: [rdp, ica30] and [ica30, rdp] are not equal.
				if(this[i] != other[i]) return false;
			}
			return true;
		}

		public override int GetHashCode(){
			int h = 0;
			foreach(string s in this) {
				// ORing the hashes ignores order, so lists that are equal under Equals always hash
				// alike.
				h |= s.GetHashCode();
			}
			return h;
		}
	}
}
