// Stand-in for the game's content (not the game's data): writes an install folder (assets/ is
// the streaming folder) and a server folder holding a newer version, so that the update runs.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Crc;
using Ionic.Zlib;
using Microsoft.Data.Sqlite;

namespace Server {
public static class Content {
	public const string PACK = "1-1";

	public static string Crc(byte[] data) {
		return new CRC32().GetCrc32(new MemoryStream(data)).ToString("x8");
	}

	/// install/assets holds version 1; server/1-1/cvm/0 and server/1-1/cdn/0 hold version 2.
	public static void Make(string install, string server, int port) {
		var url = "http://127.0.0.1:" + port;
		var dicV1 = Files(1);
		var assets = install + "/assets";
		Write(assets, dicV1);
		Write(assets, new Dictionary<string, byte[]> {
			{ "version.txt", Encoding.UTF8.GetBytes("{\"clientType\":1,\"clientIdx\":0,\"packId\":1,\"splash\":\"1,2\",\"duration\":600,\"rootCvm\":\"" + url + "/root\",\"log\":\"" + url + "\"}") },
			{ "Splash/1.png", Png(640, 360) },
			{ "Splash/2.png", Png(320, 180) },
			{ "loading_bg.png", Png(1280, 720) },
			{ "dizhi.png", Png(1280, 120) },
			{ "banwen.png", Png(1280, 40) },
		});
		var dicV2 = Files(2);
		Write(server + "/" + PACK + "/cdn/0", dicV2);
		Write(server + "/" + PACK + "/cvm/0", new Dictionary<string, byte[]> {
			{ "Notify.txt", Encoding.UTF8.GetBytes("{\"type\":\"once\",\"title\":\"Notice\",\"content_sim\":\"Version 2\",\"content_info\":\"New heroes.\\\\nNew items.\",\"ok\":\"OK\"}") },
		});
		Lists(assets, dicV1, "Big config 1");
		Lists(server + "/" + PACK + "/cvm/0", dicV2, "Big config 2");
	}

	/// ResList.txt (file,crc,size), BigConfig.txt, and SmallConfig.txt with their CRCs.
	static void Lists(string dir, Dictionary<string, byte[]> dic, string bigConfig) {
		var sb = new StringBuilder();
		foreach (var kv in dic)
			sb.Append(kv.Key + "," + Crc(kv.Value) + "," + kv.Value.Length + "\n");
		var resList = Encoding.UTF8.GetBytes(sb.ToString());
		var big = Encoding.UTF8.GetBytes(bigConfig);
		var small = "{\"crcBigConfig\":\"" + Crc(big) + "\",\"crcResList\":\"" + Crc(resList) + "\"}";
		Write(dir, new Dictionary<string, byte[]> {
			{ "ResList.txt", resList }, { "BigConfig.txt", big }, { "SmallConfig.txt", Encoding.UTF8.GetBytes(small) },
		});
	}

	/// Version 2 changes the hero bundle and the updater's texts, adds tex2 and removes ui_0001.
	static Dictionary<string, byte[]> Files(int version) {
		var dic = new Dictionary<string, byte[]>();
		dic["Cfg/cfg0.bin"] = ZlibStream.CompressBuffer(File.ReadAllBytes(typeof(Game.Logic).Assembly.Location));
		dic["Cfg/cfg1.bin"] = ZlibStream.CompressBuffer(UpdaterDB(version));
		dic["Cfg/cfg2.bin"] = ZlibStream.CompressBuffer(Encoding.UTF8.GetBytes("{\"hero\":[{\"1\":{\"name\":\"Knight\",\"hp\":100}}],\"item\":[{\"1\":{\"name\":\"Potion\"}}]}"));
		var ab = new Dictionary<string, string> {
			{ "img/hero", version == 1 ? "assets/img/hero/knight.png" : "assets/img/hero/knight.png\nassets/img/hero/archer.png" },
			{ "img/item", "assets/img/item/potion.png" },
			{ "img/other", "assets/img/other/logo.png" },
			{ "img/skill", "assets/img/skill/fire.png" },
			{ "img/soldier", "assets/img/soldier/pike.png" },
			{ "sd", "assets/shader/sv.shadervariants\nassets/shader/unlit.shader" },
			{ "font", "assets/font/main.ttf" },
			{ "audio", "assets/resources/prefabs/audio/click.prefab" },
			{ "otherres", "assets/resources/prefabs/effect.prefab" },
			{ "tex1", "assets/tex/ground.png" },
			{ version == 1 ? "ui_0001" : "tex2", version == 1 ? "assets/ui/main.prefab" : "assets/tex/sky.png" },
		};
		foreach (var kv in ab)
			dic["AB/" + kv.Key] = Encoding.UTF8.GetBytes(kv.Value);
		return dic;
	}

	static byte[] UpdaterDB(int version) {
		var file = Path.GetTempFileName();
		using (var conn = new SqliteConnection("Data Source=" + file + ";Pooling=False")) {
			conn.Open();
			var cmd = conn.CreateCommand();
			cmd.CommandText = "create table UpdaterDB(id text primary key, str text)";
			cmd.ExecuteNonQuery();
			var texts = new Dictionary<string, string> {
				{ "netError", "Network error" }, { "fileError", "Damaged files were removed" },
				{ "noWifiWarning", "Not on Wi-Fi: download {0}?" }, { "checking", "Checking for updates" },
				{ "updating", "Updating (version " + version + ")" }, { "loading", "Loading (version " + version + ")" },
				{ "maintaining", "Servers under maintenance" }, { "needReload", "Restart the game to finish the update" },
				{ "retry", "Retry" }, { "ok", "OK" }, { "tip1", "Tip: heroes level up in battle" }, { "tip2", "Tip: potions heal" },
			};
			cmd.CommandText = "insert into UpdaterDB(id, str) values($id, $str)";
			var pId = cmd.Parameters.Add("$id", SqliteType.Text);
			var pStr = cmd.Parameters.Add("$str", SqliteType.Text);
			foreach (var kv in texts) {
				pId.Value = kv.Key;
				pStr.Value = kv.Value;
				cmd.ExecuteNonQuery();
			}
		}
		var data = File.ReadAllBytes(file);
		File.Delete(file);
		return data;
	}

	static void Write(string dir, Dictionary<string, byte[]> dic) {
		foreach (var kv in dic) {
			var file = dir + "/" + kv.Key;
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, kv.Value);
		}
	}

	/// A blank grey PNG.
	static byte[] Png(int w, int h) {
		var ms = new MemoryStream();
		ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
		var ihdr = new MemoryStream();
		ihdr.Write(BE(w));
		ihdr.Write(BE(h));
		ihdr.Write(new byte[] { 8, 0, 0, 0, 0 });
		Chunk(ms, "IHDR", ihdr.ToArray());
		Chunk(ms, "IDAT", ZlibStream.CompressBuffer(new byte[(w + 1) * h]));
		Chunk(ms, "IEND", new byte[0]);
		return ms.ToArray();
	}

	static void Chunk(MemoryStream ms, string type, byte[] data) {
		var body = new MemoryStream();
		body.Write(Encoding.ASCII.GetBytes(type));
		body.Write(data);
		ms.Write(BE(data.Length));
		ms.Write(body.ToArray());
		ms.Write(BE(new CRC32().GetCrc32(new MemoryStream(body.ToArray()))));
	}

	static byte[] BE(int v) {
		return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
	}
}

} // namespace Server
