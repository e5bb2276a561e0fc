using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using UnityEngine;

namespace Shell {
/// One file to fetch from dir/shortFile: a resource (into the raw cache, checked against its
/// CRC-32 in hex) or a config file (into the temp folder).
public class DownloadFile {
	public string dir;
	public string shortFile;
	public string crc;
	public string error;
	bool _isRes;
	bool _checkCrc;

	public DownloadFile(string dir, string shortFile, string crc, bool isRes, bool checkCrc) {
		this.dir = dir;
		this.shortFile = shortFile;
		this.crc = crc;
		_isRes = isRes;
		_checkCrc = checkCrc;
	}

	internal void Fetch(ref long size) {
		error = null;
		try {
			var resp = Http.s_client.GetAsync(dir + "/" + shortFile, HttpCompletionOption.ResponseHeadersRead).Result;
			if (!resp.IsSuccessStatusCode) {
				error = "" + (int)resp.StatusCode;
				return;
			}
			var ms = new MemoryStream();
			var buf = new byte[16384];
			using (var stream = resp.Content.ReadAsStreamAsync().Result) {
				int n;
				while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
					ms.Write(buf, 0, n);
					Interlocked.Add(ref size, n);
				}
			}
			ms.Position = 0;
			if (_checkCrc && new Ionic.Crc.CRC32().GetCrc32(ms).ToString("x8") != crc) {
				error = "crc";
				return;
			}
			var file = (_isRes ? FileMgr.GetCacheRawPath() : FileMgr.GetCacheTempPath()) + "/" + shortFile;
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, ms.ToArray());
		}
		catch (Exception e) {
			error = e.Message;
		}
	}
}

/// Downloads a list of files on a worker thread; onProgress(bytesSoFar, bytesInLastHalfSecond)
/// every half second, onDone on the main thread with the failed files in lstError.
public class DownloadMB : MonoBehaviour {
	static Action s_onDone;
	static Action<long, long> s_onProgress;
	static long s_size;
	static long s_lastSize;
	static bool s_busy;
	static float s_nextTime;

	public static List<DownloadFile> lstError = new List<DownloadFile>();

	public static void Init() {
		var go = new GameObject("DownloadMB");
		DontDestroyOnLoad(go);
		go.AddComponent<DownloadMB>();
	}

	public static void Download(List<DownloadFile> lst, Action onDone, Action<long, long> onProgress = null) {
		s_onDone = onDone;
		s_onProgress = onProgress;
		s_size = 0;
		s_lastSize = 0;
		s_busy = true;
		s_nextTime = Time.time + 0.5f;
		ThreadMB.RunAsync(() => {
			foreach (var f in lst) {
				f.Fetch(ref s_size);
			}
			ThreadMB.RunOnMainThread(() => {
				s_busy = false;
				lstError = lst.FindAll(f => f.error != null);
				s_onDone();
			});
		});
	}

	/// Tries the failed files again, with the same callbacks.
	public static void ReDownload() {
		Download(lstError, s_onDone, s_onProgress);
	}

	void Update() {
		if (s_busy && s_onProgress != null && Time.time >= s_nextTime) {
			var size = Interlocked.Read(ref s_size);
			s_onProgress(size, size - s_lastSize);
			s_lastSize = size;
			s_nextTime = Time.time + 0.5f;
		}
	}
}

} // namespace Shell
