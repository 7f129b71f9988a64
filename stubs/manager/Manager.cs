// Stand-in for the manager server, which commands the virtual desktops and is not rebuilt here.
// It answers the client's four JSON requests over HTTP POST on 127.0.0.1 from a data file:
// its users, authentication mode and desktops (who may use each, where its SPICE server is,
// its restrictions and how long it boots after its first request).
// Usage: manager PORT [DATA_FILE]   (default: desktops.json beside the program)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ManagerStandIn {
	public static class Manager {
		public static void Main(string[] args) {
			string data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "desktops.json");
			Start(int.Parse(args[0]), data);
			Console.WriteLine("manager stand-in on http://127.0.0.1:{0}/ with {1}", args[0], data);
			System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
		}

		/// <summary>
		/// Serves on a background thread until the listener is stopped.
		/// </summary>
		public static HttpListener Start(int port, string dataFile) {
			JsonNode data = JsonNode.Parse(File.ReadAllText(dataFile));
			var firstRequest = new Dictionary<string, DateTime>();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new System.Threading.Thread(() => {
				while (listener.IsListening) {
					HttpListenerContext c;
					try { c = listener.GetContext(); } catch (HttpListenerException) { return; }
					JsonNode request = JsonNode.Parse(new StreamReader(c.Request.InputStream).ReadToEnd());
					int status = 200;
					JsonNode answer;
					lock (firstRequest)
						answer = Answer(data, request, firstRequest, ref status);
					Console.WriteLine("{0} {1} -> {2}", request["request"], request["user"], status);
					c.Response.StatusCode = status;
					byte[] body = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "{}");
					c.Response.OutputStream.Write(body, 0, body.Length);
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		static JsonNode Answer(JsonNode data, JsonNode request, Dictionary<string, DateTime> firstRequest, ref int status) {
			string kind = (string)request["request"], user = (string)request["user"] ?? "";
			bool terminal = (string)data["authMode"] == "none";
			if (kind == "authMode")
				return new JsonObject { ["authMode"] = (string)data["authMode"] };
			if (kind == "logout")
				return null;
			if (!terminal && (string)data["users"][user] != (string)request["password"]) {
				status = 401;
				return null;
			}
			var mine = data["desktops"].AsArray().Where(d => d["users"].AsArray().Any(u => (string)u == user || (string)u == "*")).ToList();
			if (kind == "desktopList") {
				if (mine.Count == 0 && !terminal)
					return new JsonObject { ["status"] = "Error", ["message"] = "No desktop is assigned to " + user + "." };
				return new JsonObject { ["status"] = "SelectDesktop", ["desktops"] = new JsonArray(mine.Select(d =>
					(JsonNode)new JsonObject { ["id"] = (string)d["id"], ["name"] = (string)d["name"], ["protocol"] = (string)d["protocol"] }).ToArray()) };
			}
			JsonNode desktop = mine.FirstOrDefault(d => (string)d["id"] == (string)request["desktopId"]);
			if (desktop == null)
				return new JsonObject { ["status"] = "Error", ["message"] = "Desktop " + request["desktopId"] + " is not assigned to " + user + "." };
			string id = (string)desktop["id"];
			if (!firstRequest.ContainsKey(id))
				firstRequest[id] = DateTime.UtcNow;
			if ((DateTime.UtcNow - firstRequest[id]).TotalSeconds < (double)desktop["bootSeconds"])
				return new JsonObject { ["status"] = "OK", ["booting"] = true };
			JsonObject answer = new JsonObject { ["status"] = "OK", ["restrictions"] = desktop["restrictions"].DeepClone() };
			foreach (string key in new[] { "protocol", "host", "port", "password" })
				answer[key] = (string)desktop[key];
			return answer;
		}
	}
}
