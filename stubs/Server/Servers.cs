// Stand-in for the game's servers (not the game's servers), on 127.0.0.1: the root server
// (/root), the cvm and cdn folders served as files (the cdn slowly), and the stats server (/client-log/new,
// /client-analyze/new), which checks each sign and records what it got in stats.txt.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace Server {
public static class Servers {
	/// Serves the server folder until the listener is stopped. A pack with no cvm folder gets an
	/// empty cvm: no updates.
	public static HttpListener Serve(string dir, int port) {
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() => {
			while (listener.IsListening) {
				try {
					Answer(listener.GetContext(), dir, port);
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) {
				}
			}
		}) { IsBackground = true }.Start();
		return listener;
	}

	static void Answer(HttpListenerContext ctx, string dir, int port) {
		var path = ctx.Request.Url.AbsolutePath;
		var code = 200;
		byte[] body;
		if (path == "/root") {
			var q = ctx.Request.QueryString;
			var pack = q["clientType"] + "-" + q["packId"];
			var url = "http://127.0.0.1:" + port + "/" + pack;
			body = Encoding.UTF8.GetBytes(Directory.Exists(dir + "/" + pack)
				? "{\"ret_code\":0,\"cvm\":\"" + (Directory.Exists(dir + "/" + pack + "/cvm") ? url + "/cvm" : "") + "\",\"cdn\":\"" + url + "/cdn\"}"
				: "{\"ret_code\":1}");
		}
		else if (path == "/client-log/new" || path == "/client-analyze/new") {
			var f = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
			var ids = f["clienttype"] + f["clientidx"] + f["packid"];
			var signed = path == "/client-log/new" ? ids + f["msg"] + f["hashcode"] : f["uuid"] + ids + f["key"] + f["msg"];
			var ok = f["sign"] == Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(signed))).ToLower();
			code = ok ? 200 : 403;
			body = Encoding.UTF8.GetBytes(ok ? "ok" : "bad sign");
			var line = path + (ok ? " " : " bad sign ") + (f["key"] ?? "") + " " + f["msg"].Replace("\n", "\\n") + "\n";
			lock (dir) {
				File.AppendAllText(dir + "/stats.txt", line);
			}
			Console.Write(line);
		}
		else if (!path.Contains("..") && File.Exists(dir + path)) {
			body = File.ReadAllBytes(dir + path);
		}
		else {
			code = 404;
			body = Encoding.UTF8.GetBytes("not found");
		}
		ctx.Response.StatusCode = code;
		ctx.Response.ContentLength64 = body.Length;
		// The cdn sends 64 bytes each tenth of a second, as a slow network would.
		for (int i = 0; i < body.Length; i += 64) {
			if (path.Contains("/cdn/") && i > 0)
				Thread.Sleep(100);
			ctx.Response.OutputStream.Write(body, i, Math.Min(64, body.Length - i));
		}
		ctx.Response.Close();
	}
}

} // namespace Server
