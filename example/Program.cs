// The host's part, as the engine's player on a device: sets the install and data folders,
// makes Global with Framework and its Canvas, runs frames until Application.Quit, and plays
// the device and the player's hand from typed lines.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Shell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example {
public static class Program {
	const string HELP = "click PATH | touch | native JSON | cmd TEXT | carrier | wifi | show | quit";

	/// <summary>
	/// Exits with 1 unless given exactly the install and data folders; otherwise runs frames until
	/// Application.Quit sets Host.quit, then exits with 0.
	/// </summary>
	public static int Main(string[] args) {
		if (args.Length != 2) {
			Console.WriteLine("usage: Example INSTALL DATA\ntyped lines: " + HELP);
			return 1;
		}
		Application.dataPath = args[0];
		Application.streamingAssetsPath = args[0] + "/assets";
		Application.persistentDataPath = args[1];

		var global = new GameObject("Global");
		new GameObject("Canvas").AddComponent<Canvas>().transform.SetParent(global.transform, false);
		var framework = global.AddComponent<Framework>();

		var queLine = new ConcurrentQueue<string>();
		// Console.ReadLine blocks, so a background thread queues the typed lines for the frame
		// loop; it stops at end of input and does not keep the process open.
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null)
				queLine.Enqueue(line);
		}) { IsBackground = true }.Start();

		while (!Host.quit) {
			Host.Frame();
			string line;
			// Lines run one at a time on the main thread, between frames; a line that throws is
			// logged and the lines after it still run.
			while (queLine.TryDequeue(out line)) {
				try {
					Play(line.Trim(), framework);
				}
				catch (Exception e) {
					// Logged, as the engine does for what a native message or an event throws.
					Debug.LogException(e);
				}
			}
			// At most about 30 frames a second, because each frame's own time comes on top of the
			// 33 ms sleep.
			Thread.Sleep(33);
		}
		Console.WriteLine("quit");
		return 0;
	}

	static void Play(string line, Framework framework) {
		// The first space splits the word from its argument: "cmd a b" gives "cmd" and "a b", and
		// "touch" gives an empty argument.
		var i = line.IndexOf(' ');
		var word = i < 0 ? line : line.Substring(0, i);
		var arg = i < 0 ? string.Empty : line.Substring(i + 1);
		switch (word) {
		case "click":
			var go = GameObject.Find(arg);
			var graphic = go ? go.GetComponent<Graphic>() : null;
			// Only an object whose Graphic is a raycast target takes a click; it then gets down,
			// up and click, in a tap's order, all sharing one event data.
			if (graphic == null || !graphic.raycastTarget) {
				Console.WriteLine("nothing to click at " + arg);
				break;
			}
			var e = new PointerEventData();
			ExecuteEvents.Execute(go, e, ExecuteEvents.pointerDownHandler);
			ExecuteEvents.Execute(go, e, ExecuteEvents.pointerUpHandler);
			ExecuteEvents.Execute(go, e, ExecuteEvents.pointerClickHandler);
			break;
		case "touch":
			// The touch is added between frames, so the next frame's updates see it, and that
			// frame clears it at its end.
			Input.lstTouch.Add(new Touch { phase = TouchPhase.Began });
			break;
		case "native":
			framework.Native2Logic(arg);
			break;
		case "cmd":
			Framework.s_hot.Cmd(arg);
			break;
		case "carrier":
			Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
			break;
		case "wifi":
			Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
			break;
		case "show":
			Show(GameObject.Find("/Global").transform, string.Empty);
			break;
		case "quit":
			Application.Quit();
			break;
		default:
			Console.WriteLine(HELP);
			break;
		}
	}

	/// The tree under Global, with texts and images.
	static void Show(Transform t, string indent) {
		// A hidden object is marked, newlines in a text show as \n, and a rect with a width of 0
		// adds no size; each child prints two spaces deeper than its parent.
		var s = indent + t.name + (t.gameObject.activeSelf ? string.Empty : " (hidden)");
		var text = t.GetComponent<Text>();
		if (text != null && text.text != string.Empty)
			s += " \"" + text.text.Replace("\n", "\\n") + "\"";
		var img = t.GetComponent<RawImage>();
		if (img != null && img.texture != null)
			s += string.Format(" [image {0}x{1}, alpha {2:F2}]", img.texture.width, img.texture.height, img.color.a);
		var rect = t.GetComponent<RectTransform>().rect;
		if (rect.width > 0)
			s += string.Format(" [{0}x{1}]", rect.width, rect.height);
		Console.WriteLine(s);
		foreach (Transform c in t)
			Show(c, indent + "  ");
	}
}

} // namespace Example
