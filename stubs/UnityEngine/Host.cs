// Stand-in for the Unity engine (not Unity's code): the frame loop that the host program
// calls, coroutines, Invoke, Destroy at frame end, and the engine's static services.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityEngine {

/// What the host program (the device's side) drives: one call a frame, and Quit's flag.
public static class Host {
	internal class Co {
		public MonoBehaviour owner;
		public IEnumerator routine;
		public string method;
		public float at;

		/// Runs the coroutine to its next yield; false once it has ended.
		public bool Step() {
			try {
				return routine.MoveNext();
			}
			catch (Exception e) {
				Debug.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Only an AsyncOperation or WWW that is not done holds a coroutine here, and anything else
		/// yielded resumes it on the next frame; Unity also holds it for yield instructions such as
		/// WaitForSeconds.
		/// </summary>
		public bool Waiting() {
			var op = routine.Current as AsyncOperation;
			var www = routine.Current as WWW;
			return (op != null && !op.isDone) || (www != null && !www.isDone);
		}
	}

	internal static bool s_loadingPrefab;
	internal static List<GameObject> s_lstRoot = new List<GameObject>();
	internal static List<MonoBehaviour> s_lstMB = new List<MonoBehaviour>();
	internal static List<Co> s_lstCo = new List<Co>();
	internal static List<Co> s_lstInvoke = new List<Co>();
	internal static List<Object> s_lstDestroy = new List<Object>();
	/// Work for the next frame, from any thread (scene loads; logs, whose event comes on the
	/// main thread only).
	internal static ConcurrentQueue<Action> s_queNextFrame = new ConcurrentQueue<Action>();
	internal static Thread s_mainThread = Thread.CurrentThread;

	public static bool quit;
	/// The folder that holds the project's Resources/ (the prefabs).
	public static string resourcesPath = AppContext.BaseDirectory + "Resources";

	public static void Frame() {
		foreach (var mb in s_lstMB.ToArray()) {
			if (!mb || !mb.enabled || !mb.gameObject.activeInHierarchy)
				continue;
			if (!mb._started) {
				mb._started = true;
				mb.Call("Start");
			}
			mb.Call("Update");
		}
		foreach (var co in s_lstCo.ToArray()) {
			if (!co.owner)
				s_lstCo.Remove(co);
			else if (!co.Waiting() && !co.Step())
				s_lstCo.Remove(co);
		}
		foreach (var co in s_lstInvoke.ToArray()) {
			if (co.owner && Time.time >= co.at) {
				s_lstInvoke.Remove(co);
				co.owner.Call(co.method);
			}
		}
		Action action;
		while (s_queNextFrame.TryDequeue(out action))
			action();
		foreach (var o in s_lstDestroy.ToArray())
			DestroyNow(o);
		s_lstDestroy.Clear();
		Input.lstTouch.Clear();
	}

	/// Ends the scene: every object goes, as when the engine stops (used between tests).
	public static void Reset() {
		foreach (var go in s_lstRoot.ToArray())
			DestroyNow(go);
		s_lstCo.Clear();
		s_lstInvoke.Clear();
		s_queNextFrame.Clear();
		s_lstDestroy.Clear();
		s_mainThread = Thread.CurrentThread;
		Application.Reset();
		quit = false;
	}

	/// <summary>
	/// Calls only OnDisable, on every behaviour whether it is enabled or not; Unity also calls
	/// OnDestroy, and calls OnDisable only for behaviours that were enabled and active.
	/// </summary>
	internal static void DestroyNow(Object o) {
		var go = o as GameObject;
		if (go == null) {
			if (o) {
				o._destroyed = true;
				((Component)o).gameObject._lstComp.Remove((Component)o);
				(o as MonoBehaviour)?.Call("OnDisable");
			}
			return;
		}
		if (!go)
			return;
		foreach (Transform t in go.transform)
			DestroyNow(t.gameObject);
		go.transform.SetParent(null, false);
		s_lstRoot.Remove(go);
		go._destroyed = true;
		foreach (var mb in go.GetComponents<MonoBehaviour>()) {
			mb._destroyed = true;
			s_lstMB.Remove(mb);
			mb.Call("OnDisable");
		}
	}

	/// A file path as the engine reads it: "file://" URLs, and "{dataPath}!assets/x" in the
	/// install's assets folder, as on Android.
	internal static string LocalPath(string path) {
		if (path.StartsWith("file://"))
			path = "/" + path.Substring(7).TrimStart('/');
		return path.Replace("!assets/", "/assets/");
	}
}

public static class Time {
	static Stopwatch s_sw = Stopwatch.StartNew();

	/// <summary>
	/// Real seconds since this class was first used, read anew at each call, unlike Unity, whose
	/// Time.time stays fixed through a frame and is scaled by Time.timeScale.
	/// </summary>
	public static float time {
		get { return (float)s_sw.Elapsed.TotalSeconds; }
	}
}

public enum LogType { Error, Assert, Warning, Log, Exception }
public enum ThreadPriority { Low, BelowNormal, Normal, High }
public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

public static class Application {
	public delegate void LogCallback(string condition, string stackTrace, LogType type);
	public static event LogCallback logMessageReceived;

	/// <summary>
	/// These are plain fields that the host sets, unlike Unity, where they are read-only and
	/// reported by the engine and the device.
	/// </summary>
	public static string streamingAssetsPath = string.Empty;
	public static string persistentDataPath = string.Empty;
	public static string dataPath = string.Empty;
	public static int targetFrameRate;
	public static ThreadPriority backgroundLoadingPriority;
	public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

	public static void Quit() {
		Host.quit = true;
	}

	internal static void Log(string condition, string stackTrace, LogType type) {
		if (Thread.CurrentThread != Host.s_mainThread)
			Host.s_queNextFrame.Enqueue(() => Log(condition, stackTrace, type));
		else if (logMessageReceived != null)
			logMessageReceived(condition, stackTrace, type);
	}

	internal static void Reset() {
		logMessageReceived = null;
		internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
	}
}

public static class Debug {
	/// <summary>
	/// Here only LogError and LogException raise logMessageReceived; in Unity, Log and LogWarning
	/// raise it as well.
	/// </summary>
	public static void Log(object message) {
		Console.WriteLine(message);
	}

	public static void LogFormat(string format, params object[] args) {
		Log(string.Format(format, args));
	}

	public static void LogWarning(object message) {
		Log("Warning: " + message);
	}

	public static void LogError(object message) {
		Log("Error: " + message);
		Application.Log("" + message, string.Empty, LogType.Error);
	}

	public static void LogException(Exception e) {
		Log("Exception: " + e);
		Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
	}
}

public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

public struct Touch {
	public TouchPhase phase;
}

/// Touches are set by the host and last one frame.
public static class Input {
	public static List<Touch> lstTouch = new List<Touch>();

	public static int touchCount {
		get { return lstTouch.Count; }
	}

	public static Touch GetTouch(int index) {
		return lstTouch[index];
	}
}

public static class SleepTimeout {
	public const int NeverSleep = -1;
}

public static class Screen {
	public static int width = 1280;
	public static int height = 720;
	public static int sleepTimeout;

	public static void SetResolution(int width, int height, bool fullscreen) {
		Screen.width = width;
		Screen.height = height;
	}
}

public static class SystemInfo {
	public static string deviceUniqueIdentifier = string.Empty;
	public static int processorCount = Environment.ProcessorCount;
}

public static class Mathf {
	public static int RoundToInt(float f) {
		return (int)Math.Round(f);
	}

	public static float Clamp01(float f) {
		return Math.Clamp(f, 0f, 1f);
	}

	public static float Pow(float f, float p) {
		return (float)Math.Pow(f, p);
	}
}

public static class Random {
	static System.Random s_random = new System.Random();

	public static int Range(int min, int max) {
		return s_random.Next(min, max);
	}
}

public struct Vector2 {
	public float x, y;
}

public struct Vector3 {
	public float x, y, z;

	public Vector3(float x, float y, float z) {
		this.x = x;
		this.y = y;
		this.z = z;
	}
}

public struct Rect {
	public float x, y, width, height;

	public Rect(float x, float y, float width, float height) {
		this.x = x;
		this.y = y;
		this.width = width;
		this.height = height;
	}
}

public struct Color {
	public float r, g, b, a;

	public Color(float r, float g, float b, float a = 1) {
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}

	public static Color red { get { return new Color(1, 0, 0); } }
	public static Color white { get { return new Color(1, 1, 1); } }
	public static Color yellow { get { return new Color(1, 0.92f, 0.016f); } }

	public override string ToString() {
		return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
	}
}

public static class ColorUtility {
	/// <summary>
	/// Takes only six or eight hex digits; Unity also takes three- and four-digit forms and color
	/// names such as red.
	/// </summary>
	public static bool TryParseHtmlString(string html, out Color color) {
		color = new Color();
		uint v;
		var hex = html.TrimStart('#');
		if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out v))
			return false;
		if (hex.Length == 6)
			v = (v << 8) | 0xff;
		color = new Color((v >> 24) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
		return true;
	}
}

public class Texture : Object {
	public int width;
	public int height;
}

public class Texture2D : Texture {
}

public class Sprite : Object {
}

public class Shader : Object {
}

public class ShaderVariantCollection : Object {
	/// <summary>
	/// The body is empty here, so nothing is prepared, unlike Unity, which warms up the shader
	/// variants.
	/// </summary>
	public void WarmUp() {
	}
}

public class AsyncOperation {
	public bool isDone { get; internal set; }
}

public class ResourceRequest : AsyncOperation {
	public Object asset { get; internal set; }
}

public class AssetBundleRequest : AsyncOperation {
	public Object asset { get; internal set; }
}

public class AssetBundleCreateRequest : AsyncOperation {
	public AssetBundle assetBundle { get; internal set; }
}

/// A bundle is a text file of asset names, one a line.
public class AssetBundle : Object {
	string[] _names;

	/// <summary>
	/// Reads the file at once and returns a request that is already done, where Unity loads the
	/// bundle over later frames.
	/// </summary>
	public static AssetBundleCreateRequest LoadFromFileAsync(string path) {
		path = Host.LocalPath(path);
		AssetBundle ab = null;
		if (File.Exists(path))
			ab = new AssetBundle { name = path, _names = File.ReadAllLines(path) };
		return new AssetBundleCreateRequest { assetBundle = ab, isDone = true };
	}

	public string[] GetAllAssetNames() {
		return _names;
	}

	/// A blank object of the type that the name's extension gives, or null if not in the bundle.
	public Object LoadAsset(string name) {
		if (Array.IndexOf(_names, name) < 0)
			return null;
		switch (Path.GetExtension(name)) {
		case ".png": return new Texture2D { name = name };
		case ".shader": return new Shader { name = name };
		case ".shadervariants": return new ShaderVariantCollection { name = name };
		case ".prefab": return Resources.Prefab(() => new GameObject(Path.GetFileNameWithoutExtension(name)));
		default: return new Object { name = name };
		}
	}

	public AssetBundleRequest LoadAssetAsync(string name) {
		return new AssetBundleRequest { asset = LoadAsset(name), isDone = true };
	}

	/// <summary>
	/// Does nothing here; Unity frees the bundle.
	/// </summary>
	public void Unload(bool unloadAllLoadedObjects) {
	}
}

/// Prefabs are text files in Resources/: one object a line, indented by tabs under its
/// parent, as "Name Component Component=WIDTHxHEIGHT ..." (the size goes to the RectTransform).
public static class Resources {
	static Dictionary<string, Type> s_dicType;

	public static Object Load(string path) {
		var file = Host.resourcesPath + "/" + path + ".prefab";
		if (!File.Exists(file))
			return null;
		return Prefab(() => {
			var lstParent = new List<GameObject>();
			foreach (var line in File.ReadAllLines(file)) {
				var depth = line.Length - line.TrimStart('\t').Length;
				var words = line.Trim().Split(' ');
				var go = new GameObject(words[0]);
				for (int i = 1; i < words.Length; i++) {
					var comp = words[i].Split('=');
					if (comp.Length > 1) {
						var size = comp[1].Split('x');
						go.transform._size = new Vector2 { x = float.Parse(size[0]), y = float.Parse(size[1]) };
					}
					go.AddComponent(FindType(comp[0]));
				}
				lstParent.RemoveRange(depth, lstParent.Count - depth);
				if (depth > 0)
					go.transform.SetParent(lstParent[depth - 1].transform, false);
				lstParent.Add(go);
			}
			return lstParent[0];
		});
	}

	internal static GameObject Prefab(Func<GameObject> make) {
		Host.s_loadingPrefab = true;
		try {
			return make();
		}
		finally {
			Host.s_loadingPrefab = false;
		}
	}

	static Type FindType(string name) {
		if (s_dicType == null) {
			s_dicType = new Dictionary<string, Type>();
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
				foreach (var t in asm.GetTypes()) {
					if (t.IsSubclassOf(typeof(Component)))
						s_dicType[t.Name] = t;
				}
			}
		}
		return s_dicType[name];
	}

	public static ResourceRequest LoadAsync(string path) {
		return new ResourceRequest { asset = Load(path), isDone = true };
	}

	/// <summary>
	/// Frees nothing and is done at once.
	/// </summary>
	public static AsyncOperation UnloadUnusedAssets() {
		return new AsyncOperation { isDone = true };
	}
}

/// Reads file URLs, plain paths and http on a worker thread; done when read.
public class WWW {
	static System.Net.Http.HttpClient s_client = new System.Net.Http.HttpClient();
	System.Threading.Tasks.Task _task;
	byte[] _bytes;

	public string error { get; private set; }

	public WWW(string url) {
		_task = System.Threading.Tasks.Task.Run(() => {
			try {
				if (url.StartsWith("http://") || url.StartsWith("https://")) {
					var resp = s_client.GetAsync(url).Result;
					if (!resp.IsSuccessStatusCode)
						throw new IOException(resp.StatusCode.ToString());
					_bytes = resp.Content.ReadAsByteArrayAsync().Result;
				}
				else {
					_bytes = File.ReadAllBytes(Host.LocalPath(url));
				}
			}
			catch (Exception e) {
				error = e.Message;
			}
		});
	}

	public bool isDone {
		get { return _task.IsCompleted; }
	}

	public byte[] bytes {
		get { return _bytes; }
	}

	/// UTF-8, without a byte order mark.
	public string text {
		get { return new StreamReader(new MemoryStream(_bytes)).ReadToEnd(); }
	}

	/// Width and height come from the PNG header.
	public Texture2D texture {
		// No pixels are decoded here, unlike Unity.
		get {
			var tex = new Texture2D();
			if (_bytes.Length >= 24) {
				tex.width = _bytes[16] << 24 | _bytes[17] << 16 | _bytes[18] << 8 | _bytes[19];
				tex.height = _bytes[20] << 24 | _bytes[21] << 16 | _bytes[22] << 8 | _bytes[23];
			}
			return tex;
		}
	}
}

} // namespace UnityEngine

namespace UnityEngine.SceneManagement {

public static class SceneManager {
	/// A new scene is empty: only objects under DontDestroyOnLoad stay.
	public static AsyncOperation LoadSceneAsync(string sceneName) {
		var op = new AsyncOperation();
		Host.s_queNextFrame.Enqueue(() => {
			foreach (var go in Host.s_lstRoot.ToArray()) {
				if (!go._keep)
					Host.DestroyNow(go);
			}
			Debug.Log("scene loaded: " + sceneName);
			op.isDone = true;
		});
		return op;
	}
}

} // namespace UnityEngine.SceneManagement
