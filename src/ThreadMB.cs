using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Shell {
/// Runs work on a worker thread (logging what it throws, as the engine does), and actions queued
/// from any thread in its Update.
/// Made on first use, which is on the main thread.
public class ThreadMB : MonoBehaviour {
	static ThreadMB s_inst;
	static List<Action> s_lstAction = new List<Action>();

	static void Create() {
		if (s_inst == null) {
			var go = new GameObject("ThreadMB");
			DontDestroyOnLoad(go);
			s_inst = go.AddComponent<ThreadMB>();
		}
	}

	public static void RunAsync(Action action) {
		Create();
		ThreadPool.QueueUserWorkItem(_ => {
			try {
				action();
			}
			catch (Exception e) {
				Debug.LogException(e);
			}
		});
	}

	public static void RunOnMainThread(Action action) {
		Create();
		lock (s_lstAction) {
			s_lstAction.Add(action);
		}
	}

	void Update() {
		Action[] arr;
		lock (s_lstAction) {
			arr = s_lstAction.ToArray();
			s_lstAction.Clear();
		}
		foreach (var action in arr) {
			action();
		}
	}
}

} // namespace Shell
