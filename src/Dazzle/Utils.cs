/*
 * Static helpers used across the program: creating and finding XML elements, a SHA-256 based id
 * for registry and file names, joining paths, running work on the thread pool, and splitting and
 * joining command lines. Tokenize and ToArgList work as a pair: ToArgList quotes the arguments
 * that Tokenize would otherwise split or drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

using Dazzle.DB;
using Dazzle.ResourceProvider;

namespace Dazzle {
	public static class Utils {
		public static XmlElement AppendChild(XmlElement parent, string name) {
			// The child is created by the parent's own document, so it can be appended to parent.
			XmlElement child = parent.OwnerDocument.CreateElement(name);
			parent.AppendChild(child);
			return child;
		}

		public static XmlElement GetChildByTagName(XmlElement e, string name) {
			// Matches Name exactly, case included and any prefix included, and returns the first
			// match or null.
			return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name);
		}

		public static IEnumerable<string> GetChildListByTagName(XmlElement e, string name) {
			// ToList collects the texts into a fixed list when the method is called.
			return e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == name).Select(c => c.InnerText).ToList();
		}

		/// <summary>
		/// A stable id of the given length, safe in file and registry key names (lower-case hex).
		/// </summary>
		public static string StrongIDFromName(string text, int length) {
			using (SHA256 sha = SHA256.Create()) {
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
				// Each byte becomes two lower-case hex characters, so length can be at most 64; a
				// length of 16 keeps the first 8 bytes of the hash.
				return string.Concat(hash.Select(b => b.ToString("x2"))).Substring(0, length);
			}
		}

		public static string CombinePaths(string a, string b) {
			if (string.IsNullOrEmpty(a)) return b;
			if (string.IsNullOrEmpty(b)) return a;
			// Exactly one backslash joins the two parts: "C:\a\" and "\b" give "C:\a\b". An empty
			// or null part returns the other part unchanged.
			return a.TrimEnd('\\') + "\\" + b.TrimStart('\\');
		}

		public static void FireAndForget(Action action, string name = null) {
			// Exceptions are caught and logged, because an unhandled exception on a thread-pool
			// thread ends the process.
			ThreadPool.QueueUserWorkItem(delegate {
				try {
					action();
				} catch (Exception e) {
					Tracer.Misc.Error(e, "Background work {0} failed", name);
				}
			});
		}

		public static bool IsDemoResource(string rid) {
			// The RID must contain a "@@" separator and must also name the Demo provider.
			return rid.Contains("@@") && ResourceUtils.ProviderIdFromRID(rid) == "Demo";
		}

		/// <summary>
		/// Splits a command line into its arguments, as Windows does: white space separates them
		/// except within double quotes, and the quotes are removed.
		/// </summary>
		public static IList<string> Tokenize(string commandLine) {
			List<string> args = new List<string>();
			StringBuilder current = new StringBuilder();
			bool inQuotes = false, inArg = false;
			foreach (char c in commandLine) {
				if (c == '"') {
					// A quote is dropped, switches quoting on or off, and marks an argument, so ""
					// on its own gives an empty argument.
					inQuotes = !inQuotes;
					inArg = true;
				} else if (char.IsWhiteSpace(c) && !inQuotes) {
					// Extra white space adds nothing, because inArg is false after the first
					// space: a "b c"  d gives [a, b c, d].
					if (inArg) args.Add(current.ToString());
					current.Clear();
					inArg = false;
				} else {
					current.Append(c);
					inArg = true;
				}
			}
			if (inArg) args.Add(current.ToString());
			return args;
		}

		public static string ToArgList(IList<string> args, int start = 0) {
			// Empty arguments and arguments containing white space are quoted, so [a, "", b c]
			// gives a "" "b c". Quotes inside an argument are not escaped.
			return string.Join(" ", args.Skip(start).Select(a => a.Length == 0 || a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a));
		}

		public static string DumpList(IList<string> list) {
			return "[" + string.Join(", ", list) + "]";
		}

		public static void UpdateUserAgent(HttpWebRequest request, bool forStore) {
			// The agent is "Dazzle/" followed by the assembly version.
			request.UserAgent = "Dazzle/" + typeof(Utils).Assembly.GetName().Version;
		}
	}
}
