/*
 * Wraps game logic that is loaded at runtime from a compiled assembly. Hot defines hooks that do
 * nothing, and Create always returns a HotDLL. HotDLL.Load reads Cfg/cfg0.bin, loads it as an
 * assembly and looks up the static Game.Logic type with its Tick, OnTouchBegin and Native2Logic
 * methods. Start must follow Load, and every forwarding call is ignored until Start has set
 * logicStarted.
 */
using System;
using System.Reflection;
using UnityEngine;
using Ionic.Zlib;

namespace Shell {
public class Hot {
	public bool logicStarted;
	
	public static Hot Create() {
		return new HotDLL();
	}

	public virtual void Load(Action cbk) {
	}

	public virtual void Start() {}
	public virtual void Tick() {}
	public virtual void OnTouchBegin() {}
	public virtual bool Native2Logic(Json json) { return false; }
	public virtual void Cmd(string str) {}
}

public class HotDLL : Hot {
	Assembly _assembly;
	Type _tGameLogic;
	
	MethodInfo _mTick;
	MethodInfo _mTouchBegin;
	MethodInfo _mNative2Logic;
	
	public override void Load(Action cbk) {
		var loader = new WWWLoader();
		loader.Add("Cfg/cfg0.bin");
		loader.onAllFinish = () => {
			Debug.Log("load dll");
			var bin = loader.GetNodeByIdx(0).bytes;
			byte[] tmp;
			// If decompression throws, the raw bytes are used as the assembly, so both compressed
			// and plain files load.
			try {
				tmp = Zlib.Decompress(bin, 0, -1);
			}
			catch (Exception) {
				tmp = bin;
			}

			_assembly = Assembly.Load(tmp);
			_tGameLogic = _assembly.GetType("Game.Logic");

			_mTick = _tGameLogic.GetMethod("Tick", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public);
			_mTouchBegin = _tGameLogic.GetMethod("OnTouchBegin", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public);
			_mNative2Logic = _tGameLogic.GetMethod("Native2Logic", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public);
			
			cbk();
		};
		loader.Begin();
	}

	public override void Start() {
		Debug.Log("is dll");
		_tGameLogic.InvokeMember("Start", 
		                         BindingFlags.InvokeMethod | 
		                         BindingFlags.Static | BindingFlags.Public, 
		                         null, null, null);
		logicStarted = true;
	}

	public override void Tick() {
		if (!logicStarted)
			return;
		// Tick and the other per-event calls reuse the MethodInfo found in Load, while Start and
		// Cmd look the method up by name through InvokeMember.
		_mTick.Invoke(null, null);
	}
	
	public override void OnTouchBegin() {
		if (!logicStarted)
			return;
		_mTouchBegin.Invoke(null, null);
	}

	public override bool Native2Logic(Json json) {
		if (!logicStarted)
			return false;
		var r = _mNative2Logic.Invoke(null, new object[]{json});
        return (bool)r;
	}

	public override void Cmd(string str) {
		if (!logicStarted)
			return;
		_tGameLogic.InvokeMember("Cmd", 
		                         BindingFlags.InvokeMethod | 
		                         BindingFlags.Static | BindingFlags.Public, 
		                         null, null, new object[]{str});
	}
}

} // namespace Shell
