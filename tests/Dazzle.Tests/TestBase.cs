/*
 * Gives xunit tests a shared fixture built on the current user's registry and a local store
 * server. Static fields find the stubs directory by walking up from the assembly directory, and
 * the static constructor registers the store provider factory once. Each test instance clears the
 * registry subtrees, writes Dazzle settings that point at its own temp directory and the stub
 * programs, and starts a StoreServer on a free loopback port; Dispose stops it. The helpers build
 * a GlobalState with that store, return its single provider, build resources from resources.xml,
 * and poll the stub log. Tests run one at a time because the registry and environment variable are
 * process-wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

using Microsoft.Win32;
using Xunit;

using Dazzle.Launcher;
using Dazzle.ResourceProvider;
using Dazzle.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dazzle.Tests {
	/// <summary>
	/// Each test starts from an empty registry (HKCU kept under the test run's HOME), with Dazzle's settings pointing
	/// at the stand-in programs of stubs/, and a store stand-in serving stubs/StoreServer/data.
	/// </summary>
	public abstract class TestBase : IDisposable {
		/// <summary>
		/// Static initializers run in textual order, so StubsDir is set before DataDir reads it.
		/// </summary>
		protected static readonly string StubsDir = FindStubs();
		protected static readonly string DataDir = Path.Combine(StubsDir, "StoreServer", "data");
		private static readonly string IconDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dazzle-icons-" + Guid.NewGuid())).FullName;

		protected readonly string TempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		protected readonly string StoreURL;
		protected readonly StoreServer Server;

		static TestBase() {
			ResourceUtils.RegisterProviderFactory(new StoreProviderFactory());
		}

		private static string FindStubs() {
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "stubs"))) {
				// Trimming the trailing '/' makes each step drop one directory; if no "stubs" is
				// found up to the root, dir becomes null and Path.Combine throws.
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return Path.Combine(dir, "stubs");
		}

		protected TestBase() {
			foreach (string key in new[] { @"Software\Obrotro", @"Software\Microsoft", @"Software\Classes" }) {
				// Passing false lets the delete succeed when the key does not exist yet.
				Registry.CurrentUser.DeleteSubKeyTree(key, false);
			}
			SetDazzle("ImageCacheDir", IconDir);
			SetDazzle("CacheDirectory", TempDir);
			SetDazzle("ObrotroICAPath", Path.Combine(StubsDir, "icaclient"));
			SetDazzle("ObrotroRadeProg", Path.Combine(StubsDir, "streamingclient"));
			SetDazzle("EagerFetchIcons", "false");
			Environment.SetEnvironmentVariable("DAZZLE_STUB_LOG", Path.Combine(TempDir, "stubs.log"));

			// Port 0 makes the OS pick a free port, and the listener is stopped so StoreServer can
			// bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Server = new StoreServer(port, DataDir);
			StoreURL = "http://127.0.0.1:" + port + "/Store/resources/v2";
		}

		public void Dispose() {
			Server.Dispose();
		}

		protected static void SetValue(string key, string name, object value) {
			using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) {
				k.SetValue(name, value);
			}
		}

		protected static void SetDazzle(string name, object value) {
			SetValue(@"Software\Obrotro\Dazzle", name, value);
		}

		/// <summary>Registers the store stand-in, then makes the global state as the start does.</summary>
		protected GlobalState StateWithStore() {
			ResourceUtils.CreateProvider(null, "Test store", StoreURL, "false");
			return new GlobalState();
		}

		protected static StoreProvider StoreOf(GlobalState state) {
			// Single throws unless exactly one provider is registered.
			return (StoreProvider)state.Providers.Single();
		}

		protected StoreResource DataResource(StoreProvider store, string id) {
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(DataDir, "resources.xml"));
			// Single throws if no element, or more than one, has this id.
			return new StoreResource(store, doc.DocumentElement.ChildNodes.OfType<XmlElement>().Single(e => e.GetAttribute("id") == id));
		}

		/// <summary>What the stand-in programs recorded: once it holds the expected text (10 s at most), or after 1 s.</summary>
		protected string StubLog(string expected = "") {
			string path = Environment.GetEnvironmentVariable("DAZZLE_STUB_LOG");
			// With no expected text this waits 10 × 100 ms = 1 s; otherwise it waits up to 100 ×
			// 100 ms = 10 s.
			for (int i = 0; i < (expected == "" ? 10 : 100); i++) {
				string log = File.Exists(path) ? File.ReadAllText(path) : "";
				if (expected != "" && log.Contains(expected)) return log;
				Thread.Sleep(100);
			}
			// On timeout, returns whatever the log holds, so the caller's assertion shows the real
			// content.
			return File.Exists(path) ? File.ReadAllText(path) : "";
		}
	}
}
