// Stand-in for the store server: an HttpListener on 127.0.0.1 that serves, from a data folder,
//   <any path>                  the resources list (resources.xml)
//   <any path>/<id>/launch      an ICA file for the listed app <id> (InitialProgram=#<id>), else 404
//   <any path>/<id>/icon?size=N the PNG <id>_<N>.png of the data folder, else 404
// Usage: StoreServer.exe <port> <data folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Dazzle.Stubs {
	public sealed class StoreServer : IDisposable {
		private readonly HttpListener listener = new HttpListener();
		private readonly string dataDir;

		public StoreServer(int port, string dataDir) {
			this.dataDir = dataDir;
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve() {
			while (listener.IsListening) {
				HttpListenerContext context;
				try {
					context = listener.GetContext();
				} catch (Exception) {
					return;
				}
				try {
					Answer(context.Request, context.Response);
				} catch (Exception e) {
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		private void Answer(HttpListenerRequest request, HttpListenerResponse response) {
			string list = Path.Combine(dataDir, "resources.xml");
			string[] parts = request.Url.AbsolutePath.TrimEnd('/').Split('/');
			string action = parts[parts.Length - 1];
			if (action != "launch" && action != "icon") {
				Send(response, "text/xml", File.ReadAllBytes(list));
				return;
			}
			string id = Uri.UnescapeDataString(parts[parts.Length - 2]);
			XmlDocument doc = new XmlDocument();
			doc.Load(list);
			XmlElement app = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("id") == id);
			string icon = Path.Combine(dataDir, id + "_" + request.QueryString["size"] + ".png");
			if (app != null && action == "launch") {
				string name = app["FriendlyName"].InnerText;
				string ica = "[WFClient]\nVersion=2\n[ApplicationServers]\n" + name + "=\n[" + name + "]\nAddress=127.0.0.1\nInitialProgram=#" + id + "\n";
				Send(response, "application/x-ica", Encoding.UTF8.GetBytes(ica));
			} else if (app != null && File.Exists(icon)) {
				Send(response, "image/png", File.ReadAllBytes(icon));
			} else {
				response.StatusCode = 404;
			}
		}

		private static void Send(HttpListenerResponse response, string contentType, byte[] content) {
			response.ContentType = contentType;
			response.ContentLength64 = content.Length;
			response.OutputStream.Write(content, 0, content.Length);
		}

		public void Dispose() {
			listener.Close();
		}

		public static void Main(string[] args) {
			using (new StoreServer(int.Parse(args[0]), args[1])) {
				Console.WriteLine("Store serving {0} at http://127.0.0.1:{1}/", args[1], args[0]);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
