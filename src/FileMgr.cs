/*
 * Resolves where game files live on the device and keeps the current resource manifest. Init must
 * run first: it records the streaming-assets and persistent-data roots, creates an LDCache folder
 * under persistent data and starts an empty manifest. ParseResList turns manifest text into
 * FileItem entries, and SetResList installs them for FileInResList and FileSize. The path lookups
 * prefer a copy under the cache's LDRaw folder and fall back to the packaged streaming or
 * application location when no cached copy exists.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Ionic.Zlib;

namespace Shell {
public static class FileMgr {
	/// <summary>
	/// Must run before any other member: until then the paths are empty and _resDic is null, so
	/// FileInResList and FileSize would throw.
	/// </summary>
	public static void Init() {
		_streamingPath = Application.streamingAssetsPath;
		_cachePath = Application.persistentDataPath;
		_documentPath = Application.persistentDataPath;
		
		// An empty root is only logged; the method still appends the cache folder name and creates
		// it.
		if (string.IsNullOrEmpty(_cachePath)) {
			Debug.LogError("persistent data path is null");
		}
		_cachePath += "/LDCache";
		if (!Directory.Exists(_cachePath)) {
			Directory.CreateDirectory(_cachePath);
		}
		_resDic = new Dictionary<string, FileItem>();

		Debug.Log("cache path = " + _cachePath);
		Debug.Log("streaming path = " + _streamingPath);
		Debug.Log("document path = " + _documentPath);
	}

	public static string GetCachePath() {
		return _cachePath;
	}
	public static string GetCacheRawPath() {
		return _cachePath + "/LDRaw";
	}
	public static string GetCacheTempPath() {
		return _cachePath + "/LDTemp";
	}
	public static string GetDocumentPath() {
		return _documentPath;
	}
	public static string GetStreamingPath() {
		return _streamingPath;
	}
	public static string GetDBFile() {
		return GetCachePath() + "/d.bin";
	}

	/// <summary>
	/// Each line should read file,crc,size. A line with any other comma count is skipped, a later
	/// line for the same file replaces an earlier one, and a non-numeric size makes uint.Parse
	/// throw. Example: " ui/a.png ,abc,120" becomes key "ui/a.png" with size 120; only the file
	/// name is trimmed.
	/// </summary>
	public static Dictionary<string, FileItem> ParseResList(string content) {
		var dicRes = new Dictionary<string, FileItem>();
		using (var reader = new StringReader(content)) {
			while (reader.Peek() >= 0) {
				var line = reader.ReadLine();
				var arr = line.Split(','); // file,crc,size
				if (arr.Length == 3) {
					var file = arr[0];
					var crc = arr[1];
					var size = uint.Parse(arr[2]);
					file = file.Trim();

					var item = new FileItem();
					item.size = size;
					item.crc = crc;
					item.shortFile = file;
					dicRes[file] = item;
				}
			}
		}
		return dicRes;
	}

	/// <summary>
	/// Keeps the given dictionary by reference rather than copying it, so later changes to it show
	/// through here.
	/// </summary>
	public static void SetResList(Dictionary<string, FileItem> resDic) {
		_resDic = resDic;
	}

	public static bool FileInResList(string shortPath) {
		return _resDic.ContainsKey(shortPath);
	}

	public static bool FileExists(string fullPath) {
		return File.Exists(fullPath);
	}

	public static string[] ReadAllLines(string fullPath) {
		return File.ReadAllLines(fullPath);
	}

	public static byte[] ReadAllBytes(string fullPath) {
		return File.ReadAllBytes(fullPath);
	}

	public static string ReadAllText(string fullPath) {
		return File.ReadAllText(fullPath);
	}

	/// <summary>
	/// Creates the parent folder first, then overwrites any existing file; Encoding.UTF8 makes the
	/// writer emit a byte-order mark.
	/// </summary>
	public static void SaveToFile(string fullPath, string content) {
		var dir = Path.GetDirectoryName(fullPath);
		Directory.CreateDirectory(dir);

		var sw = new StreamWriter(fullPath, false, System.Text.Encoding.UTF8);
		sw.Write(content);
		sw.Close();
	}

	public static bool DirectoryExists(string fullPath) {
		return Directory.Exists(fullPath);
	}

	public static void CreateDirectory(string fullPath) {
		Directory.CreateDirectory(fullPath);
	}

	/// <summary>
	/// Returns 0 for a path that is not in the manifest, so 0 can mean unknown as well as an empty
	/// file.
	/// </summary>
	public static uint FileSize(string shortPath) {
		FileItem res = null;
		if (_resDic.TryGetValue(shortPath, out res)) {
			return res.size;
		}

		return 0;
	}

	/// <summary>
	/// A cached copy in LDRaw wins; the streaming fallback is returned without checking that it
	/// exists.
	/// </summary>
	public static string GetFullPath(string shortPath) {
		var full = GetCacheRawPath() + "/" + shortPath;
		if (File.Exists(full))
			return full;
		return _streamingPath + "/" + shortPath;
	}

	public static string GetWWWPath(string shortPath) {
		var full = GetCacheRawPath() + "/" + shortPath;
		if (File.Exists(full)) {
			full = "file:///" + full;
			return full;
		}
		
		full = _streamingPath + "/" + shortPath;
		return full;
	}

	public static string GetWWWApkPath(string shortPath) {
		return _streamingPath + "/" + shortPath;
	}

	/// <summary>
	/// Bundles are looked up under LDRaw/AB first; otherwise the path is Application.dataPath
	/// followed by "!assets/AB/", which points into the assets folder of the packaged application
	/// file.
	/// </summary>
	public static string GetABPath(string shortPath) {
		var full = GetCacheRawPath() + "/AB/" + shortPath;
		if (!File.Exists(full)) {
			full = Application.dataPath + "!assets/AB/" + shortPath;
		}
		return full;
	}

	/// <summary>
	/// Set by Init; both the document path and the cache root start from persistentDataPath, and
	/// the cache root has /LDCache appended.
	/// </summary>
	static string _cachePath = string.Empty;
	static string _documentPath = string.Empty;
	static string _streamingPath = string.Empty;
	static Dictionary<string, FileItem> _resDic;
}

} // namespace Shell
