/*
 * Loads assets, bundles and scenes asynchronously with a cap on how many run at once.
 * LoaderMgr.Add builds a LoaderNode, starts it while free slots remain and otherwise appends it to
 * a linked queue. Each node runs one of four coroutines on Framework and reports back through
 * OnLoadNode, which frees the slot, starts the next queued node and passes the finished node to
 * the handler set with SetHandler. WWWLoader fetches a list of files through WWW, preferring
 * cached copies, and reports each completion and the completion of all of them.
 */
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using Ionic.Zlib;
using LitJson;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Shell {
public class LoaderNode {
	public bool isResources;
	public string shortPath;
	/// <summary>
	/// 1 means a scene; any other value loads a single object.
	/// </summary>
	public int type;
	public LoaderNode next;

	public LoaderNode() {
	}

	public void Load() {
		if (isResources) {
			if (type == 1) {
				Framework.Coroutine(DoLoadResourcesScene());
			}
			else {
				Framework.Coroutine(DoLoadRes());
			}
		}
		else {
			if (type == 1) {
				Framework.Coroutine(DoLoadABScene());
			}
			else {
				Framework.Coroutine(DoLoadAB());
			}
		}
	}

	public UnityEngine.Object GetObj() {
		return _obj;
	}
	
	private IEnumerator DoLoadResourcesScene() {
		var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(shortPath);
		yield return op;
		
		LoaderMgr.OnLoadNode(this);
	}
	
	/// <summary>
	/// The scene's bundle is loaded before the scene of the same name is opened; Unload(false)
	/// afterwards keeps the objects already loaded from it.
	/// </summary>
	private IEnumerator DoLoadABScene() {
		var file = FileMgr.GetABPath("scene/" + shortPath);
		var acr = AssetBundle.LoadFromFileAsync(file);
		yield return acr;
		var ab = acr.assetBundle;
		var op = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(shortPath);
		yield return op;
		if (ab != null)
			ab.Unload(false);
		LoaderMgr.OnLoadNode(this);
	}

	private IEnumerator DoLoadAB() {
		var file = FileMgr.GetABPath(shortPath);
		var acr = AssetBundle.LoadFromFileAsync(file);
		yield return acr;
		if (acr.assetBundle == null) {
			Debug.LogError("load fail " + file);
			LoaderMgr.OnLoadNode(this);
			yield break;
		}
		var ab = acr.assetBundle;
		var names = ab.GetAllAssetNames();

		// Only the first asset named in the bundle is loaded.
		var abr = ab.LoadAssetAsync(names[0]);
		yield return abr;
		_obj = abr.asset;
		ab.Unload(false);
		
		LoaderMgr.OnLoadNode(this);
	}

	private IEnumerator DoLoadRes() {
		var file = shortPath;
		var req = Resources.LoadAsync(file);
		yield return req;

		if (req.asset == null) {
			Debug.LogError("load fail " + file);
			LoaderMgr.OnLoadNode(this);
			yield break;
		}
		
		_obj = req.asset;
		LoaderMgr.OnLoadNode(this);
	}

	UnityEngine.Object _obj;
}

public static class LoaderMgr {
	static LoaderNode _first;
	static LoaderNode _last;
	/// <summary>
	/// Number of free load slots. The static constructor sets it to the processor count minus one,
	/// held within 3 to 7, so 8 cores give 7 and 2 cores give 3.
	/// </summary>
	static int _leftCnt = 3;
	/// <summary>
	/// Short paths that are loading or queued; Add ignores a repeat of one of them, and OnLoadNode
	/// removes it so it can be requested again.
	/// </summary>
	static HashSet<string> _hs = new HashSet<string>();
	static Action<LoaderNode> _handler;

	static LoaderMgr() {
		_leftCnt = SystemInfo.processorCount - 1;
		if (_leftCnt < 3)
			_leftCnt = 3;
		if (_leftCnt > 7)
			_leftCnt = 7;
	}

	public static void SetMaxWWWCount(int wwwCount) {
		_leftCnt = wwwCount;
	}

	public static void SetHandler(Action<LoaderNode> handler) {
		_handler = handler;
	}

	public static void Add(int type, string shortPath, bool isResources) {
		if (_hs.Contains(shortPath))
			return;

		var node = new LoaderNode();
		node.type = type;
		node.shortPath = shortPath;
		node.isResources = isResources;
		_hs.Add(shortPath);

		if (_leftCnt > 0) {
			LoadNode(node);
		}
		else {
			AddNode(node);
		}
	}

	/// <summary>
	/// The slot is freed and the next node started before the handler runs, so the handler may call
	/// Add again; _handler must be set before the first load completes.
	/// </summary>
	public static void OnLoadNode(LoaderNode node) {
		_leftCnt++;
		_hs.Remove(node.shortPath);
		LoadNext();

		_handler(node);
	}

	static void LoadNode(LoaderNode node) {
		_leftCnt--;
		node.Load();
	}

	static void AddNode(LoaderNode node) {
		if (_last == null) {
			_last = node;
			_first = node;
		}
		else {
			_last.next = node;
			_last = node;
		}
	}

	static void LoadNext() {
		if (_first != null) {
			var node = _first;
			_first = _first.next;
			if (_first == null)
				_last = null;
			LoadNode(node);
		}
	}
}

public class WWWLoader {
	private UnityEngine.WWW[] _lstWWW;
	private int _leftCnt;
	public System.Action<UnityEngine.WWW> onOneFinish;
	public System.Action onAllFinish;
	private bool _inApk;
	private List<string> _lstPath = new List<string>();

	public WWWLoader(bool inApk = false) {
		_inApk = inApk;
	}

	public void Add(string shortPath) {
		_lstPath.Add(shortPath);
	}

	/// <summary>
	/// With no paths, onAllFinish runs at once. Otherwise one coroutine per path starts together,
	/// and _lstWWW keeps the results in the order of Add.
	/// </summary>
	public void Begin() {
		if (_lstPath.Count == 0) {
			if (onAllFinish != null)
				onAllFinish();
			return;
		}
		_leftCnt = _lstPath.Count;
		_lstWWW = new WWW[_leftCnt];

		for (var i = 0; i < _leftCnt; i++) {
			Framework.Coroutine(DoLoadWWW(_lstPath[i], i));
		}
	}

	/// <summary>
	/// Returns null for an out-of-range index or for a request that has not yet finished.
	/// </summary>
	public WWW GetNodeByIdx(int idx) {
		if (idx < 0 || idx >= _lstWWW.Length)
			return null;
		return _lstWWW[idx];
	}

	public string GetPathByIdx(int idx) {
		if (idx < 0 || idx >= _lstWWW.Length)
			return string.Empty;
		return _lstPath[idx];
	}

	public int GetTotalCount() {
		return _lstWWW.Length;
	}

	private IEnumerator DoLoadWWW(string shortPath, int idx) {
		string file;
		if (_inApk) {
			file = FileMgr.GetWWWApkPath(shortPath);
		}
		else {
			file = FileMgr.GetWWWPath(shortPath);
		}

		var www = new UnityEngine.WWW(file);
		yield return www;
		// On error the coroutine logs and ends without storing a result, lowering the count or
		// calling either callback.
		if (www.error != null) {
			Debug.LogError("load fail "+ file + "error:" + www.error);
			yield break;
		}

		_lstWWW[idx] = www;
		_leftCnt--;
		
		if (onOneFinish != null)
			onOneFinish(www);

		if (_leftCnt <= 0) {
			if (onAllFinish != null)
				onAllFinish();
		}
	}
}

} // namespace Shell
