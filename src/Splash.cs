/*
 * Shows the splash images listed in the version info one after another, fading each one in and
 * out, and then calls the callback given to Begin. With no splash entry the callback runs at once;
 * otherwise the component is added to /Global, and Start builds a RawImage under /Global/Canvas
 * and calls Next. Next loads the following image from the packaged streaming files. Update raises
 * alpha over half the duration and lowers it over the other half. After the last image, the
 * component and its image object are destroyed.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace Shell {
public class Splash : MonoBehaviour {
	private static Action _cbk;
	private List<string> _lst;
	private int _idx = -1;
	private int _step;
	private float _beginT;
	private float _duration = 2;
	private GameObject _go;
	private RawImage _img;
	private RectTransform _rt;

	public static void Begin(Action cbk) {
		_cbk = cbk;
		var str = Framework.s_version.GetStr("splash", string.Empty);
		if (str == string.Empty) {
			_cbk();
			return;
		}

		var go = GameObject.Find("/Global");
		go.AddComponent<Splash>();
	}
	
	void Start() {
		var str = Framework.s_version.GetStr("splash", string.Empty);
		// The duration is in milliseconds, and 0 or a missing value means 2 seconds. Example: 3000
		// gives 3 s, so each image fades in for 1.5 s and out for 1.5 s.
		_duration = Framework.s_version.GetInt("duration", 0) / 1000f;
		if (_duration <= 0)
			_duration = 2;
		
		_lst = new List<string>();
		var arr = str.Split(','); // 1,2,3
		for (int i = 0, len = arr.Length; i < len; i++) {
			_lst.Add("Splash/" + arr[i] + ".png");
		}
		
		var parent = GameObject.Find("/Global/Canvas");
		_go = new GameObject();
		_rt = _go.AddComponent<RectTransform>();
		_img = _go.AddComponent<RawImage>();
		_go.transform.SetParent(parent.transform, false);
		alpha = 0;
		Next();
	}

	void Next() {
		_idx++;
		if (_idx >= _lst.Count) {
			Destroy(this);
			Destroy(_go);
			_cbk();
			return;
		}

		_step = 0;
		var wl = new WWWLoader(true);
		wl.Add(_lst[_idx]);

		var tr = new TimeRuler();
		wl.onAllFinish = () => {
			tr.Print(_lst[_idx] + "load splash in ");
			// Fading starts only when the texture arrives, so the load time is not counted in the
			// duration.
			_step = 1;
			_beginT = Time.time;
			
			var tex = wl.GetNodeByIdx(0).texture;
			_img.texture = tex;
			width = tex.width;
			height = tex.height;
		};
		wl.Begin();
	}

	void Update() {
		if (_step == 0)
			return;
		if (!_img)
			return;

		if (_step == 1) {
			var f = (Time.time - _beginT) / _duration * 2;
			if (f < 0)
				f = 0;
			if (f > 1)
				f = 1;
			alpha = f;
			if (f >= 1) {
				_step = 2;
				_beginT = Time.time;
			}
		}
		else {
			var f2 = (Time.time - _beginT) / _duration * 2;
			if (f2 < 0)
				f2 = 0;
			if (f2 > 1)
				f2 = 1;
			alpha = 1 - f2;
			if (f2 >= 1) {
				Next();
			}
		}
	}

	public float alpha {
		set {
			if (_img) {
				var c = _img.color;
				c.a = value;
				_img.color = c;
			}
		}
	}

	public float width {
		set {
			if (_rt) {
				_rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, value);
			}
		}
	}

	public float height {
		set {
			if (_rt) {
				_rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value);
			}
		}
	}
}
} // namespace Shell
