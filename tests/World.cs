/*
 * Sets up an isolated world for one test. The constructor clears static engine state, builds
 * content and server files in a new temp folder, points the engine's paths at them and captures
 * console output into log. Start then creates the Framework object, and Until pumps frames while a
 * test waits. Text and Click read and drive the UI by object path, and Dispose resets state and
 * restores the console.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
/// A device for one test: content and servers in a new folder, the engine's frames, and
/// the player's hand.
public class World : IDisposable {
	public string install, server, data;
	public StringWriter log = new StringWriter();
	public Framework framework;
	int _port;
	HttpListener _listener;
	TextWriter _out = Console.Out;

	public World(bool serve = true) {
		Host.Reset();
		Framework.CloseDB();
		Framework.s_xmls = null;
		Framework.s_dicAB = null;
		var dir = Directory.CreateTempSubdirectory("shell").FullName;
		install = dir + "/install";
		server = dir + "/server";
		data = dir + "/data";
		// Binding port 0 lets the OS pick a free loopback port; it is released so that
		// Content.Make and Serve can use that number.
		var tcp = new TcpListener(IPAddress.Loopback, 0);
		tcp.Start();
		_port = ((IPEndPoint)tcp.LocalEndpoint).Port;
		tcp.Stop();
		Server.Content.Make(install, server, _port);
		// With serve false, a test can call Serve itself later.
		if (serve)
			Serve();
		Application.dataPath = install;
		Application.streamingAssetsPath = install + "/assets";
		Application.persistentDataPath = data;
		// Synchronized because writes may come from several threads; Started searches this log.
		Console.SetOut(TextWriter.Synchronized(log));
	}

	public void Serve() {
		_listener = Server.Servers.Serve(server, _port);
	}

	public World Start() {
		var global = new GameObject("Global");
		new GameObject("Canvas").AddComponent<Canvas>().transform.SetParent(global.transform, false);
		framework = global.AddComponent<Framework>();
		return this;
	}

	/// Runs frames until cond holds; false after the time is up.
	public bool Until(Func<bool> cond, double seconds = 15) {
		var end = DateTime.Now.AddSeconds(seconds);
		// Checks cond before each frame, so a condition that already holds returns true without
		// running a frame.
		while (!cond()) {
			if (DateTime.Now > end)
				return false;
			Host.Frame();
			Thread.Sleep(2);
		}
		return true;
	}

	public string Text(string path) {
		var go = GameObject.Find(path);
		return go ? go.GetComponent<Text>().text : null;
	}

	public void Click(string path) {
		var go = GameObject.Find(path);
		ExecuteEvents.Execute(go, new PointerEventData(), ExecuteEvents.pointerClickHandler);
	}

	public string Stats() {
		return File.Exists(server + "/stats.txt") ? File.ReadAllText(server + "/stats.txt") : string.Empty;
	}

	public string Raw(string file) {
		return FileMgr.GetCacheRawPath() + "/" + file;
	}

	public bool Started() {
		return log.ToString().Contains("Game.Logic.Start");
	}

	public void Dispose() {
		Host.Reset();
		Framework.CloseDB();
		// The listener is null when Serve was never called.
		_listener?.Close();
		Console.SetOut(_out);
	}
}

} // namespace Tests
