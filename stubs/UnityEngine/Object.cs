// Stand-in for the Unity engine (not Unity's code): the object tree, components and
// MonoBehaviours, with only the members that the shell calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {

public class Object {
	public string name = string.Empty;
	internal bool _destroyed;

	static bool IsNull(Object o) {
		return ReferenceEquals(o, null) || o._destroyed;
	}
	public static implicit operator bool(Object o) {
		return !IsNull(o);
	}
	public static bool operator ==(Object a, Object b) {
		if (IsNull(a) || IsNull(b))
			return IsNull(a) && IsNull(b);
		return ReferenceEquals(a, b);
	}
	public static bool operator !=(Object a, Object b) {
		return !(a == b);
	}

	public static void Destroy(Object o) {
		Host.s_lstDestroy.Add(o);
	}

	public static void DontDestroyOnLoad(Object o) {
		var go = o as GameObject ?? ((Component)o).gameObject;
		go._keep = true;
	}

	/// <summary>
	/// Only a GameObject can be copied here. Given a component, Unity clones its whole object and
	/// returns the clone's component.
	/// </summary>
	public static T Instantiate<T>(T original) where T : Object {
		var lstAwake = new List<MonoBehaviour>();
		var go = Copy(original as GameObject, lstAwake);
		foreach (var mb in lstAwake) {
			Host.s_lstMB.Add(mb);
			mb.Call("Awake");
		}
		return go as T;
	}

	static GameObject Copy(GameObject src, List<MonoBehaviour> lstAwake) {
		var go = new GameObject(src.name);
		go._active = src._active;
		go.transform.localScale = src.transform.localScale;
		go.transform._size = src.transform._size;
		for (int i = 1; i < src._lstComp.Count; i++) {
			var c = (Component)src._lstComp[i].MemberwiseClone();
			c._go = go;
			go._lstComp.Add(c);
			if (c is MonoBehaviour mb) {
				mb._started = false;
				lstAwake.Add(mb);
			}
		}
		foreach (Transform t in src.transform) {
			Copy(t.gameObject, lstAwake).transform.SetParent(go.transform, false);
		}
		return go;
	}
}

public class GameObject : Object {
	internal List<Component> _lstComp = new List<Component>();
	internal bool _active = true;
	internal bool _keep;
	internal bool _prefab;

	public GameObject() : this("New Game Object") {
	}

	public GameObject(string name) {
		this.name = name;
		_prefab = Host.s_loadingPrefab;
		var rt = new RectTransform();
		rt._go = this;
		_lstComp.Add(rt);
		if (!_prefab)
			Host.s_lstRoot.Add(this);
	}

	public RectTransform transform {
		get { return (RectTransform)_lstComp[0]; }
	}

	public bool activeSelf {
		get { return _active; }
	}

	public bool activeInHierarchy {
		get { return _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy); }
	}

	/// <summary>
	/// Only the flag changes here. Unity also calls OnEnable or OnDisable on the object's
	/// behaviours.
	/// </summary>
	public void SetActive(bool active) {
		_active = active;
	}

	public T AddComponent<T>() where T : Component {
		return (T)AddComponent(typeof(T));
	}

	public Component AddComponent(Type type) {
		if (type == typeof(RectTransform) || type == typeof(Transform))
			return transform;
		var c = (Component)Activator.CreateInstance(type);
		c._go = this;
		_lstComp.Add(c);
		var mb = c as MonoBehaviour;
		// Awake runs here even on an inactive object. Unity waits until the object is first
		// active.
		if (mb != null && !_prefab) {
			Host.s_lstMB.Add(mb);
			mb.Call("Awake");
		}
		return c;
	}

	public T GetComponent<T>() {
		foreach (var c in _lstComp) {
			if (c is T && !c._destroyed)
				return (T)(object)c;
		}
		return default(T);
	}

	internal IEnumerable<T> GetComponents<T>() {
		foreach (var c in _lstComp.ToArray()) {
			if (c is T && !c._destroyed)
				yield return (T)(object)c;
		}
	}

	/// Finds an active object by name, or by path ("/Global/Canvas" from a root).
	public static GameObject Find(string path) {
		var parts = path.TrimStart('/').Split('/');
		foreach (var root in Host.s_lstRoot.ToArray()) {
			var t = Walk(root.transform, parts, path.StartsWith("/"));
			if (t != null)
				return t.gameObject;
		}
		return null;
	}

	static Transform Walk(Transform t, string[] parts, bool fromRoot) {
		if (!t.gameObject._active)
			return null;
		if (t.name == parts[0]) {
			var r = t;
			for (int i = 1; i < parts.Length && r != null; i++) {
				r = r.FindChild(parts[i]);
				if (r != null && !r.gameObject._active)
					r = null;
			}
			if (r != null)
				return r;
		}
		if (fromRoot)
			return null;
		foreach (Transform c in t) {
			var r = Walk(c, parts, false);
			if (r != null)
				return r;
		}
		return null;
	}
}

public class Component : Object {
	internal GameObject _go;

	public GameObject gameObject {
		get { return _go; }
	}

	public RectTransform transform {
		get { return _go.transform; }
	}

	public T GetComponent<T>() {
		return _go.GetComponent<T>();
	}
}

public class Transform : Component, IEnumerable {
	internal Transform _parent;
	internal List<Transform> _lstChild = new List<Transform>();
	internal Vector2 _size;
	public Vector3 localScale = new Vector3(1, 1, 1);

	public new string name {
		get { return _go.name; }
	}

	public Transform parent {
		get { return _parent; }
	}

	public int childCount {
		get { return _lstChild.Count; }
	}

	public void SetParent(Transform parent, bool worldPositionStays) {
		if (_parent != null)
			_parent._lstChild.Remove(this);
		else
			Host.s_lstRoot.Remove(_go);
		_parent = parent;
		if (parent != null)
			parent._lstChild.Add(this);
		else if (!_go._prefab)
			Host.s_lstRoot.Add(_go);
	}

	/// A child by name, or by a path of names ("Viewport/Content").
	public Transform FindChild(string path) {
		Transform t = this;
		foreach (var part in path.Split('/')) {
			t = t._lstChild.Find(c => c.name == part);
			if (t == null)
				return null;
		}
		return t;
	}

	public IEnumerator GetEnumerator() {
		return _lstChild.ToArray().GetEnumerator();
	}
}

/// Every object of the stand-in has a RectTransform: all of the shell's objects are UI.
public class RectTransform : Transform {
	public enum Axis { Horizontal, Vertical }

	public Rect rect {
		get { return new Rect(0, 0, _size.x, _size.y); }
	}

	public void SetSizeWithCurrentAnchors(Axis axis, float size) {
		if (axis == Axis.Horizontal)
			_size.x = size;
		else
			_size.y = size;
	}
}

public class Behaviour : Component {
	public bool enabled = true;
}

public class MonoBehaviour : Behaviour {
	internal bool _started;

	public void StartCoroutine(IEnumerator routine) {
		var co = new Host.Co { owner = this, routine = routine };
		if (co.Step())
			Host.s_lstCo.Add(co);
	}

	public void Invoke(string methodName, float time) {
		Host.s_lstInvoke.Add(new Host.Co { owner = this, method = methodName, at = Time.time + time });
	}

	internal void Call(string method) {
		var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (m == null)
			return;
		try {
			m.Invoke(this, null);
		}
		catch (TargetInvocationException e) {
			Debug.LogException(e.InnerException);
		}
	}
}

public class Canvas : Behaviour {
	public int sortingOrder;
}

} // namespace UnityEngine
