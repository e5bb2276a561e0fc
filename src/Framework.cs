/*
 * A persistent MonoBehaviour that boots the client shell and exposes shared services through
 * static members. Awake stores the instance, hooks the log callback, initialises downloads, file
 * paths, the hot-loaded logic and the native SDK, then reads version info and saved settings.
 * Start waits two frames, then plays the splash and makes sure the local database file exists, and
 * once both are done it sends unityOK to native code. After that it passes native messages first
 * to the SDK and then to the loaded logic, and each frame it forwards touches and ticks to that
 * logic. It also offers helpers for asset bundles in s_dicAB, the SQLite database, scene loading
 * and stats reporting.
 */
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Ionic.Zlib;
using LitJson;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Shell {

public class Framework : MonoBehaviour {
	public static Json s_version;
	public static Framework s_framework;
	public static JsonData s_xmls;
	public static Hot s_hot;
	public static Sdk s_sdk;
	/// <summary>
	/// Loaded bundles keyed by short name; this class reads "sd" for shaders, "audio", and "img/"
	/// plus a folder name.
	/// </summary>
	public static Dictionary<string, AssetBundle> s_dicAB;
	
	private static SqliteDatabase _db;
	
	private static bool _isunloading;

	/// <summary>
	/// Lets static code and plain classes run coroutines on the single Framework instance;
	/// s_framework is set in Awake, so a call before that throws.
	/// </summary>
	public static void Coroutine(IEnumerator ie) {
		s_framework.StartCoroutine(ie);
	}
	
	/// <summary>
	/// Opens the database on first use and keeps it open until CloseDB. A non-empty result from
	/// Open is logged as an error, but the handle is still kept and returned.
	/// </summary>
	public static SqliteDatabase GetDB() {
		if (_db == null) {
			_db = new SqliteDatabase(FileMgr.GetDBFile());
			var r = _db.Open();
			if (r != string.Empty) {
				Debug.LogError("db.Open r=" + r);
			}
		}
		return _db;
	}

	public static void CloseDB() {
		if (_db != null) {
			_db.Close();
			_db = null;
		}
	}

	public static DataTable QueryDB(string sql, List<string> columns) {
		var db = GetDB();
		return db.ExecuteQuery(sql, columns);
	}

	/// <summary>
	/// The name is lower-cased and mapped into the sd bundle, e.g. "UI/Blur" becomes
	/// assets/shader/ui/blur.shader.
	/// </summary>
	public static Shader FindShader(string file) {
		AssetBundle ab;
		s_dicAB.TryGetValue("sd", out ab);
		file = file.ToLower();
		file = string.Format("assets/shader/{0}.shader", file);
		return ab.LoadAsset(file) as Shader;
	}

	/**
	 * name: {dir}/{imgName}
	 */
	public static Texture2D GetImgFromAB(string name) {
		// Splits at the first slash: "Icons/Sword" selects bundle img/icons and asset
		// assets/img/icons/sword.png. A missing bundle, a missing asset or a result that is not a
		// texture is logged and returns null.
		var sname = name.ToLower();
		var idx = sname.IndexOf('/');
		var subDir = sname.Substring(0, idx);
		var imgName = sname.Substring(idx+1);

		AssetBundle ab;
		s_dicAB.TryGetValue("img/" + subDir, out ab);
		if (ab == null) {
			Debug.LogError(name + " img dir not found");
			return null;
		}
		var file = string.Format("assets/img/{0}/{1}.png", subDir, imgName);
		var img = ab.LoadAsset(file);
		if (img == null) {
			Debug.LogError(name + " img name not found");
			return null;
		}
		var tex = img as Texture2D;
		if (tex == null) {
			Debug.LogError(name + " not a png");
			return null;
		}
		return tex;
	}

	public static UnityEngine.Object GetAudioFromAB(string name) {
		var sname = name.ToLower();
		// Unlike the image lookup, this uses the indexer, so a missing "audio" entry throws
		// KeyNotFoundException instead of being logged.
		var ab = s_dicAB["audio"];

		var file = string.Format("assets/resources/prefabs/audio/{0}.prefab", sname);
		var aud = ab.LoadAsset(file);
		if (aud == null) {
			Debug.LogError(name + " audio name not found");
			return null;
		}
		return aud;
	}

	public static bool HasNativeCmd(string cmd) {
		return s_sdk.HasCmd(cmd);
	}

	/// <summary>
	/// Turns a null reply from the SDK into an empty string, so callers never receive null.
	/// </summary>
	public static string Logic2Native(string str) {
		var r = s_sdk.Logic2Native(str);
		if (r == null)
			r = string.Empty;
		return r;
	}

	/// <summary>
	/// The SDK gets the first chance, then the hot-loaded logic, and only a message that both
	/// decline reaches the quit check. Before the logic has started, HotDLL.Native2Logic returns
	/// false, so quit still works during start-up.
	/// </summary>
	public void Native2Logic(string str) {
		Json json = new Json();
		json.Init(str);

		if (s_sdk.Native2Logic(json))
			return;
		if (s_hot.Native2Logic(json))
			return;
		
		var cmd = json.GetStr("cmd", string.Empty);
		if ("quit" == cmd) {
			Application.Quit();
		}
	}

	public static Transform[] GetChildren(Transform parent) {
		var lst = new List<Transform>();
		foreach(Transform t in parent.transform) {
			lst.Add(t);
		}
		return lst.ToArray();
	}

	/// <summary>
	/// Children are collected first and destroyed afterwards so the loop does not walk a hierarchy
	/// it is changing; Destroy takes effect at the end of the frame, so childCount is still
	/// unchanged until then.
	/// </summary>
	public static void DestroyChildren(Transform parent) {
		if (parent == null)
			return;
		if (parent.childCount == 0)
			return;
		
		var lst = new List<GameObject>();
		foreach(Transform t in parent.transform) {
			lst.Add(t.gameObject);
		}
		for (int i = 0, len = lst.Count; i < len; i++) {
			var go = lst[i];
			Destroy(go);
		}
	}

	public static string SetRichText(Text t, string str) {
		return RichNode.SetText(t, str);
	}

	public static void LoadScene(string name, Action cbk) {
		Coroutine(DoLoadScene(name, cbk));
	}

	/// <summary>
	/// The _isunloading flag drops a request while an unload is running, so overlapping calls start
	/// at most one operation.
	/// </summary>
	public static void UnloadUnusedAssets() {
		if (_isunloading)
			return;
		Coroutine(DoUnloadUnusedAssets());
	}
	private static IEnumerator DoUnloadUnusedAssets() {
		_isunloading = true;
		var op = UnityEngine.Resources.UnloadUnusedAssets();
		yield return op;
		_isunloading = false;
	}

	private static IEnumerator DoLoadScene(string name, Action cbk) {
		var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(name);
		yield return op;
		// Runs only after the async load has finished; a null cbk would throw here.
		cbk();
	}

	/// <summary>
	/// Clearing logicStarted stops Tick, touch and native forwarding into the old logic until it is
	/// started again, and the updater then runs again.
	/// </summary>
	public static void Restart() {
		s_hot.logicStarted = false;
		Updater.Begin();
	}

	public static void OnLogicStart() {
		var updater = GameObject.Find("Updater");
		if (updater != null) {
			GameObject.Destroy(updater);
		}
	}

	void Awake() {
		s_framework = this;
		DontDestroyOnLoad(gameObject);

		// Hooked before the other setup so that errors raised during start-up already reach
		// MsgBox.
		Application.logMessageReceived += LogCallback;

		DownloadMB.Init();
		FileMgr.Init();
		s_hot = Hot.Create();
		s_sdk = Sdk.Create();
		// s_version must be set before the calls below and before Splash, SendLog and SendAnalyze,
		// all of which read it.
		s_version = s_sdk.GetVersionInfo();
		s_log = s_version.GetStr("log", s_log);
		ShellData.Load();
		// Only a saved clientIdx of 0 or 1 overrides the version value; the default -1 or any
		// other number leaves it unchanged.
		var clientIdx = ShellData.GetInt("clientIdx", -1);
		if (clientIdx == 0 || clientIdx == 1) {
			s_version.SetInt("clientIdx", clientIdx);
		}
		
		InitSRDebug();

		// With once set, ClientStart is marked in ShellData after a successful send, and later
		// calls skip it.
		SendAnalyze("ClientStart", "1", true);
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		Application.targetFrameRate = 30;
		Application.backgroundLoadingPriority = ThreadPriority.High;
		AdjustResolution();
	}

	void AdjustResolution() {
		var resolution = ShellData.GetInt("resolution", 0);
		if (resolution == 0) //不指定resolution则使用原始分辨率
			return;
		
		// Only scales down, keeping the aspect ratio and an even height. Example: resolution 720
		// on a 1080x2340 screen gives 2340/1080*720 = 1560, which is already even, so the result
		// is 720x1560 fullscreen.
		var width = resolution;
		if (Screen.width > width) {
			var height = Mathf.RoundToInt(1f*Screen.height/Screen.width*width);
			if (height % 2 != 0)
				height++;
			Screen.SetResolution(width, height, true);
		}
	}

	void Start() {
		Coroutine(WaitResolution());
	}

	// NativeOk
	public void NativeOk() {
		Updater.Begin();
	}

	IEnumerator WaitResolution() {
		yield return null; //解决华为手机分辨率设置不完整
		yield return null;
		OnWaitResolution();
	}

	void OnWaitResolution() {
		// The splash path and the database path each call FinishOne once, and the callback sends
		// unityOK to native code.
		var af = new AllFinish(2, () => {
			var json = new Json();
			json.SetStr("cmd", "unityOK");
			s_sdk.Logic2Native(json.Dump());
		});

		Splash.Begin(af.FinishOne);
		
		var dbFile = FileMgr.GetDBFile();
		// With an existing database file the copy step is skipped; otherwise cfg1.bin is fetched,
		// decompressed on a worker through ThreadMB and written as the database file.
		if (File.Exists(dbFile)) {
			af.FinishOne();
			return;
		}
		
		var wl = new WWWLoader();
		wl.Add("Cfg/cfg1.bin");
		wl.onOneFinish = www => {
			var bin = www.bytes;
			ThreadMB.RunAsync(() => {
				var tmp = Zlib.Decompress(bin, 0, -1);
				File.WriteAllBytes(dbFile, tmp);
				// FinishOne is called inside the RunAsync action, after the file has been written.
				af.FinishOne();
			});
		};
		wl.Begin();
	}

	void OnDisable() {
		// Releases the database handle when the object is disabled; GetDB reopens it on the next
		// use.
		CloseDB();
	}

	private static string s_log = "https://stats.example";
	private static bool _SRInited;
	private static Action cg;

	public static JsonNodeRead GetXmlRoot(string name) {
		if (!((IDictionary)s_xmls).Contains(name)) {
			Debug.LogError(name +" xml not found");
		}
		return new JsonNodeRead(s_xmls[name]);
	}
	
	/// <summary>
	/// Deletes every file under LDRaw, including files in subfolders, but keeps the folders;
	/// afterwards the path lookups fall back to the packaged copies.
	/// </summary>
	public static void ClearAllCache() {
		if (!System.IO.Directory.Exists(FileMgr.GetCacheRawPath())) {
			return;
		}
		string[] files = System.IO.Directory.GetFiles(FileMgr.GetCacheRawPath(),"*.*",System.IO.SearchOption.AllDirectories);
		foreach (var fileName in files) {
			System.IO.File.Delete(fileName);	
		}
	}

	/// <summary>
	/// Nothing is sent unless the saved sendLog value is 1, which is the default. The sign is the
	/// MD5 of clientType, clientIdx, packId, msg and the hex hash joined in that order, and the
	/// request is sent without a result callback.
	/// </summary>
	public static void SendLog(string msg) {
		var sendLog = ShellData.GetInt("sendLog", 1);
		if (sendLog != 1) {
			return;
		}
		string url = s_log + "/client-log/new";
		int clientType = s_version.GetInt("clientType", 0);
		int clientIdx = s_version.GetInt("clientIdx", 0);
		int packId = s_version.GetInt("packId", 0);
		
		string hashCode = msg.GetHashCode().ToString("x2");
		string sign = Md5.Sum("" + clientType + clientIdx + packId + msg + hashCode);
		
		var param = Http.Create(url, false);
		param.Param("clienttype", clientType);
		param.Param("clientidx", clientIdx);
		param.Param("packid", packId);
		param.Param("hashcode", hashCode);
		param.Param("msg", msg);
		param.Param("sign", sign);
		param.Do(null);
	}

	/// <summary>
	/// With once set, a key already marked non-zero in ShellData is skipped, and it is marked only
	/// after a successful send, so a failed send is tried again on the next call. The sign covers
	/// uuid, clientType, clientIdx, packId, key and msg in that order.
	/// </summary>
	public static void SendAnalyze(string key, string msg, bool once) {
		var sendAnalyze = ShellData.GetInt("sendAnalyze", 1);
		if (sendAnalyze != 1) {
			return;
		}
		if (once && ShellData.GetInt(key, 0) != 0) {
			return;
		}
		
		string url = s_log + "/client-analyze/new";
		string uid = GetDeviceID();
		int clientType = s_version.GetInt("clientType", 0);
		int clientIdx = s_version.GetInt("clientIdx", 0);
		int packId = s_version.GetInt("packId", 0);
		
		var sign = Md5.Sum(uid + clientType + clientIdx + packId + key + msg);

		var param = Http.Create(url, false);
		param.Param("uuid", uid);
		param.Param("clienttype", clientType);
		param.Param("clientidx", clientIdx);
		param.Param("packid", packId);
		param.Param("key", key);
		param.Param("msg", msg);
		param.Param("sign", sign);
		param.Do((success, result) => {
			if (success && once)
				ShellData.SetInt (key, 1);
		});
	}

	/// <summary>
	/// The ID is stored in ShellData under UDID so later calls return the same value. If the system
	/// reports none, a random number from 10000 to Int32.MaxValue - 1 is used instead.
	/// </summary>
	public static string GetDeviceID() {
		var deviceId = ShellData.GetStr("UDID", string.Empty);
		if (deviceId != string.Empty) {
			return deviceId;
		}
		deviceId = SystemInfo.deviceUniqueIdentifier;
		if (string.IsNullOrEmpty(deviceId)) {
			deviceId = string.Empty + UnityEngine.Random.Range(10000, Int32.MaxValue);
		}
		ShellData.SetStr("UDID", deviceId);
		return deviceId;
	}

	void Update() {
		// Each touch that began this frame raises its own OnTouchBegin, so two fingers landing
		// together give two calls.
		if (Input.touchCount > 0) {
			for (int i = 0; i < Input.touchCount; i++) {
				if (Input.GetTouch(i).phase == TouchPhase.Began) {
					s_hot.OnTouchBegin();
				}
			}
		}
		
		s_hot.Tick();
	}

	public static void InitSRDebug() {
		if (!_SRInited) {
			SRDebug.Init();
			_SRInited = true;
		}
	}

	/// <summary>
	/// Only errors and exceptions are shown. When Unity supplies no stack trace, the current one is
	/// filtered down to frames from the Game and Shell namespaces.
	/// </summary>
	void LogCallback(string condition, string stackTrace, LogType type) {
		switch (type) {
		case LogType.Exception:
		case LogType.Error:
			if (String.IsNullOrEmpty(stackTrace)) {
				StringBuilder sb = new StringBuilder();
				if (!String.IsNullOrEmpty(Environment.StackTrace)) {
					using (StringReader reader = new StringReader(Environment.StackTrace)) {
						while (reader.Peek() >= 0) {
							string line = reader.ReadLine();
							if (line.Contains("at Game.") || line.Contains("at Shell.")) {
								sb.AppendLine(line);
							}
						}
						stackTrace = sb.ToString();
					}
				}
				else {
					stackTrace = string.Empty;
				}
			}
			MsgBox.ShowError(condition, stackTrace);
			break;
		default:
			break;
		}
	}
}

} // namespace Shell
