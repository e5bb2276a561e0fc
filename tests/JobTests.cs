/*
 * Each test runs one part of the shell, as a player would meet it, through a World. A World starts
 * the host, polls a condition with Until, clicks objects and reads the Text under a path. The
 * checks look at several results: the object tree reached by GameObject.Find, the files in the
 * data and server folders, the requests listed by Stats, the log, and the shell's static state.
 * Host.Reset followed by another Start stands for a second launch over the same data folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Shell;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests {
/// One test a job, from the start as the host runs it.
public class JobTests {
	/// <summary>
	/// Paths that start with "/" are matched only from a root, one name a level, and Find gives
	/// null if any object on the way is inactive.
	/// </summary>
	const string STATUS = "/Global/Canvas/Updater/Frame/Status";
	const string BOX = "/Global/Canvas/Confirm/Text";
	const string BOX_BUTTON = "/Global/Canvas/Confirm/Button";
	const string NOTIFY_BUTTON = "/Global/Canvas/Updater/Notify/Button";

	/// <summary>
	/// Maps each row's id to its str, so a repeated id keeps the last row read.
	/// </summary>
	static Dictionary<string, string> UpdaterDB() {
		var dic = new Dictionary<string, string>();
		var dt = Framework.QueryDB("select * from UpdaterDB", null);
		while (dt.Read())
			dic[dt.GetString("id")] = dt.GetString("str");
		return dic;
	}

	[Fact]
	public void StartMakesTheDatabaseAndSendsClientStartOnce() {
		using (var w = new World().Start()) {
			// Waits until the updater is up and the first launch has saved ClientStart as 1.
			Assert.True(w.Until(() => GameObject.Find("Updater") && ShellData.GetInt("ClientStart") == 1));
			Assert.Contains("/client-analyze/new ClientStart 1", w.Stats());
			Assert.Equal("Checking for updates", UpdaterDB()["checking"]);
			Host.Reset();
			// Before the second launch, clientIdx 1 is appended to ShellData.txt, and the next
			// assert expects that value to reach s_version.
			File.AppendAllText(w.data + "/ShellData.txt", "clientIdx|1\n");
			w.Start();
			Assert.Equal(1, Framework.s_version.GetInt("clientIdx", 0));
			Assert.True(w.Until(() => GameObject.Find("Updater")));
			// Exactly one ClientStart request over both launches.
			Assert.Single(Regex.Matches(w.Stats(), "ClientStart"));
		}
	}

	[Fact]
	public void SplashFadesEachImageInAndOut() {
		using (var w = new World().Start()) {
			// Each poll records the current splash texture's width and alpha.
			var lstSeen = new List<(int, float)>();
			Assert.True(w.Until(() => {
				// The splash object keeps the default name of a GameObject made without one.
				var go = GameObject.Find("/Global/Canvas/New Game Object");
				var img = go ? go.GetComponent<RawImage>() : null;
				if (img != null && img.texture != null)
					lstSeen.Add((img.texture.width, img.color.a));
				return GameObject.Find("Updater");
			}));
			// Distinct keeps the order in which widths were first seen, so the 640-wide image must
			// show before the 320-wide one.
			Assert.Equal(new[] { 640, 320 }, lstSeen.Select(s => s.Item1).Distinct());
			foreach (var width in new[] { 640, 320 }) {
				var lstAlpha = lstSeen.Where(s => s.Item1 == width).Select(s => s.Item2).ToList();
				// The first sample at full alpha, for one image; with alphas 0.1, 0.6, 1, 0.3,
				// 0.05, top is 2. A top above zero means at least one sample came before full
				// alpha, and first and last samples under 0.2 mean the image fades in and out.
				var top = lstAlpha.IndexOf(1f);
				Assert.True(top > 0 && lstAlpha[0] < 0.2f && lstAlpha.Last() < 0.2f);
			}
			// The splash object is gone once the updater shows.
			Assert.False(GameObject.Find("/Global/Canvas/New Game Object"));
		}
	}

	[Fact]
	public void UpdaterShowsImagesTextsAndRotatingTips() {
		// World(false), as in the retry test below, runs without serving until Serve is called.
		// The status, background and tips still show.
		using (var w = new World(false).Start()) {
			Assert.True(w.Until(() => w.Text(STATUS) == "Checking for updates"));
			Assert.Equal(1280, GameObject.Find("/Global/Canvas/Updater/BG").GetComponent<RawImage>().texture.width);
			var tip = "/Global/Canvas/Updater/Frame/Tip";
			// Waiting for one tip and then another shows that they change over time.
			Assert.True(w.Until(() => w.Text(tip) == "Tip: potions heal"));
			Assert.True(w.Until(() => w.Text(tip) == "Tip: heroes level up in battle"));
		}
	}

	[Fact]
	public void RootFailureShowsErrorBoxWhoseButtonRetries() {
		using (var w = new World(false).Start()) {
			Assert.True(w.Until(() => w.Text(BOX) == "Network error(1,1,1)"));
			Assert.Equal("Retry", w.Text(BOX_BUTTON + "/Text"));
			// Serve comes before the click, so that the retry finds the server.
			w.Serve();
			w.Click(BOX_BUTTON);
			Assert.True(w.Until(() => GameObject.Find("Notify")));
		}
	}

	[Fact]
	public void DamagedCacheIsClearedReportedAndBoxed() {
		using (var w = new World()) {
			// A one-byte file in the cached bundle folder, which the check must find damaged.
			Directory.CreateDirectory(w.data + "/LDCache/LDRaw/AB");
			File.WriteAllText(w.data + "/LDCache/LDRaw/AB/x", "?");
			w.Start();
			Assert.True(w.Until(() => w.Text(BOX) == "Damaged files were removed"));
			Assert.False(File.Exists(w.Raw("AB/x")));
			// The report names the file by its path under LDRaw.
			Assert.True(w.Until(() => w.Stats().Contains("/client-log/new  CheckFile Error.unknown_AB/x")));
			w.Click(BOX_BUTTON);
			Assert.True(w.Until(() => GameObject.Find("Notify")));
		}
	}

	[Fact]
	public void MaintenanceShowsItsTextAndRetries() {
		using (var w = new World()) {
			var small = w.server + "/1-1/cvm/0/SmallConfig.txt";
			var json = File.ReadAllText(small);
			// Turns maintenance on by putting two fields in front of the closing brace. The
			// original text is written back before the click, so the retry passes.
			File.WriteAllText(small, json.TrimEnd('}') + ",\"maintaining\":\"true\",\"maintainStr\":\"Back at noon\"}");
			w.Start();
			Assert.True(w.Until(() => w.Text(BOX) == "Back at noon"));
			File.WriteAllText(small, json);
			w.Click(BOX_BUTTON);
			Assert.True(w.Until(() => GameObject.Find("Notify")));
		}
	}

	[Fact]
	public void ChangedConfigsAreDownloaded() {
		using (var w = new World().Start()) {
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			var cvm = w.server + "/1-1/cvm/0/";
			// The cached copy holds the server's version of the file, not the installed one.
			Assert.Equal("Big config 2", File.ReadAllText(w.Raw("BigConfig.txt")));
			Assert.Equal(File.ReadAllText(cvm + "ResList.txt"), File.ReadAllText(w.Raw("ResList.txt")));
			Assert.Equal(File.ReadAllText(cvm + "SmallConfig.txt"), File.ReadAllText(w.Raw("SmallConfig.txt")));
		}
	}

	[Fact]
	public void UpdateOnCarrierAsksThenDownloadsWithProgressAndRebuildsTheDatabase() {
		using (var w = new World()) {
			// The cache as version 1 left it, with a file that version 2 removes.
			foreach (var file in new[] { "SmallConfig.txt", "ResList.txt", "AB/ui_0001" }) {
				Directory.CreateDirectory(Path.GetDirectoryName(w.data + "/LDCache/LDRaw/" + file));
				File.Copy(w.install + "/assets/" + file, w.data + "/LDCache/LDRaw/" + file);
			}
			// On a carrier network the shell asks before it downloads, and shows the size in
			// bytes.
			Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
			w.Start();
			// Text gives null while no box exists.
			Assert.True(w.Until(() => w.Text(BOX) != null));
			Assert.Matches(@"^Not on Wi-Fi: download \d+B\?$", w.Text(BOX));
			w.Click(BOX_BUTTON);
			var lstProgress = new List<string>();
			Assert.True(w.Until(() => {
				lstProgress.Add(w.Text("/Global/Canvas/Updater/Frame/Progress/Text"));
				return GameObject.Find("Notify");
			}));
			// At least one sample reads as done/total(speed), for example "512B/2048B(256B/s)".
			Assert.Contains(lstProgress, p => p != null && Regex.IsMatch(p, @"^\d+B/\d+B\(\d+B/s\)$"));
			Assert.Equal(File.ReadAllBytes(w.server + "/1-1/cdn/0/AB/tex2"), File.ReadAllBytes(w.Raw("AB/tex2")));
			// A file that version 2 no longer lists is deleted from the cache.
			Assert.False(File.Exists(w.Raw("AB/ui_0001")));
			// The database was filled again with the strings of version 2.
			Assert.Equal("Updating (version 2)", UpdaterDB()["updating"]);
		}
	}

	[Fact]
	public void LoaderLoadsBundlesConfigsAndCode() {
		using (var w = new World().Start()) {
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			Assert.Equal("100%", w.Text("/Global/Canvas/Updater/Frame/Progress/Text"));
			// s_dicAB maps short bundle names, such as img/hero, to their loaded bundles.
			Assert.Equal(11, Framework.s_dicAB.Count);
			Assert.Contains("assets/img/hero/archer.png", Framework.s_dicAB["img/hero"].GetAllAssetNames());
			Assert.Equal("{\"name\":\"Knight\",\"hp\":100}", Framework.GetXmlRoot("hero").GetStr("1", string.Empty));
			// The log line shows that the game code was loaded.
			Assert.Contains("load dll", w.log.ToString());
		}
	}

	[Fact]
	public void NoticeIsShownThenOnlyOnceAndStartsTheGame() {
		using (var w = new World().Start()) {
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			Assert.Equal("Notice", w.Text("/Global/Canvas/Updater/Notify/Title"));
			Assert.Equal("Version 2", w.Text("/Global/Canvas/Updater/Notify/Simple/Text"));
			Assert.Equal("New heroes.\nNew items.", w.Text("/Global/Canvas/Updater/Notify/ScrollView/Viewport/Content/Text"));
			// The game does not start until the notice button is clicked.
			Assert.False(w.Started());
			w.Click(NOTIFY_BUTTON);
			Assert.True(w.Until(() => w.Started() && !GameObject.Find("Updater")));
			Host.Reset();
			w.log.GetStringBuilder().Clear();
			w.Start();
			Assert.True(w.Until(w.Started));
			// On the second launch the notice is not shown: no child of the canvas has that name.
			Assert.DoesNotContain("Notify", string.Join(",", GameObject.Find("/Global/Canvas").transform.Cast<Transform>().Select(t => t.name)));
		}
	}

	[Fact]
	public void GameCodeGetsTicksTouchesMessagesCommandsAndRestarts() {
		using (var w = new World().Start()) {
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			w.Click(NOTIFY_BUTTON);
			Assert.True(w.Until(w.Started));
			// A touch, a command and a native message are queued while the game runs. The log must
			// show each of them reaching the game code, along with its first tick.
			Input.lstTouch.Add(new Touch { phase = TouchPhase.Began });
			Framework.s_hot.Cmd("hello");
			w.framework.Native2Logic("{\"cmd\":\"pay\"}");
			Assert.True(w.Until(() => w.log.ToString().Contains("Game.Logic.OnTouchBegin")));
			var log = w.log.ToString();
			Assert.Contains("Game.Logic.Tick 1", log);
			Assert.Contains("Game.Logic.Cmd hello", log);
			Assert.Contains("Game.Logic.Native2Logic {\"cmd\":\"pay\"}", log);
			w.log.GetStringBuilder().Clear();
			// Restart puts the updater up at once, with no wait, and the game starts again with no
			// further click on the notice.
			Framework.Restart();
			Assert.True(GameObject.Find("Updater"));
			Assert.True(w.Until(() => w.Started() && !GameObject.Find("Updater")));
		}
	}

	[Fact]
	public void NativeQuitQuitsAndNoNativeCommandIsThere() {
		using (var w = new World().Start()) {
			// No native command is registered, so Logic2Native answers with an empty string.
			Assert.False(Framework.HasNativeCmd("pay"));
			Assert.Equal(string.Empty, Framework.Logic2Native("{\"cmd\":\"pay\"}"));
			w.framework.Native2Logic("{\"cmd\":\"quit\"}");
			// The native quit message sets the host's quit flag.
			Assert.True(Host.quit);
		}
	}

	[Fact]
	public void ConfirmBoxIsOneAtATimeAndErrorsAreShownAndSent() {
		using (var w = new World().Start()) {
			var lstCalled = new List<int>();
			MsgBox.Create("first", "Yes", () => lstCalled.Add(1));
			// Made while the first box is open, this box is dropped: its callback never runs and
			// no box follows once the first closes.
			MsgBox.Create("second", "Yes", () => lstCalled.Add(2));
			Assert.Equal("first", w.Text(BOX));
			Assert.Equal("Yes", w.Text(BOX_BUTTON + "/Text"));
			w.Click(BOX_BUTTON);
			Assert.Equal(new[] { 1 }, lstCalled);
			Assert.True(w.Until(() => !GameObject.Find("Confirm")));
			Debug.LogError("boom");
			// Debug.LogError shows an error box whose text starts with the message.
			Assert.StartsWith("boom(", w.Text("/Global/Canvas/Error/Text"));
			Assert.True(w.Until(() => w.Stats().Contains("/client-log/new  boom")));
		}
	}

	[Fact]
	public void ClickScalesOnPressCallsOnClickAndToggles() {
		// No World here. The objects still join the host's roots, so the test ends with
		// Host.Reset.
		var go = new GameObject("Button");
		go.transform.localScale = new Vector3(2, 2, 1);
		new GameObject("Text").AddComponent<Text>().transform.SetParent(go.transform, false);
		var click = new Click(go);
		var clicked = 0;
		click.SetClickHandler(() => clicked++);
		click.text = "Go";
		var e = new UnityEngine.EventSystems.PointerEventData();
		UnityEngine.EventSystems.ExecuteEvents.Execute(go, e, UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
		// A press scales the object by 1.1: the x scale goes from 2 to 2.2, checked to three
		// decimals. The release gives back exactly 2.
		Assert.Equal(2.2f, go.transform.localScale.x, 3);
		UnityEngine.EventSystems.ExecuteEvents.Execute(go, e, UnityEngine.EventSystems.ExecuteEvents.pointerUpHandler);
		Assert.Equal(2f, go.transform.localScale.x);
		UnityEngine.EventSystems.ExecuteEvents.Execute(go, e, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
		Assert.Equal(1, clicked);
		// Setting text writes the Text of the child named Text.
		Assert.Equal("Go", go.transform.FindChild("Text").GetComponent<Text>().text);
		click.interactable = false;
		// The Text sits on the child, so this Graphic on the button itself was added by Click.
		// Turning interactable off clears its raycastTarget.
		Assert.False(go.GetComponent<Graphic>().raycastTarget);
		Host.Reset();
	}

	[Fact]
	public void LoaderMgrQueuesPastTheCapAndHandsOnEachKind() {
		using (var w = new World().Start()) {
			var lstLoaded = new List<LoaderNode>();
			// With a cap of one load at a time, the three requests must still arrive in the order
			// added.
			LoaderMgr.SetMaxWWWCount(1);
			LoaderMgr.SetHandler(lstLoaded.Add);
			LoaderMgr.Add(0, "Shell/MsgBox", true);
			LoaderMgr.Add(0, "img/hero", false);
			LoaderMgr.Add(1, "Town", true);
			// Nothing is handed on during Add; results come only while the host runs.
			Assert.Empty(lstLoaded);
			Assert.True(w.Until(() => lstLoaded.Count == 3));
			Assert.Equal(new[] { "Shell/MsgBox", "img/hero", "Town" }, lstLoaded.Select(n => n.shortPath));
			// The request added as Shell/MsgBox with true gives a GameObject, and img/hero with
			// false gives a Texture2D.
			Assert.IsType<GameObject>(lstLoaded[0].GetObj());
			Assert.IsType<Texture2D>(lstLoaded[1].GetObj());
			// A path that is missing is handed on with no object, gives its slot back and may
			// be asked for again.
			lstLoaded.Clear();
			LoaderMgr.Add(0, "Shell/None", true);
			LoaderMgr.Add(0, "img/none", false);
			LoaderMgr.Add(1, "None", false);
			Assert.True(w.Until(() => lstLoaded.Count == 3));
			LoaderMgr.Add(0, "Shell/None", true);
			Assert.True(w.Until(() => lstLoaded.Count == 4));
			Assert.Equal(new[] { "Shell/None", "img/none", "None", "Shell/None" }, lstLoaded.Select(n => n.shortPath));
			Assert.Null(lstLoaded[1].GetObj());
			// LoaderMgr is reached only through static calls, so the cap would carry over into
			// later tests unless it is set again.
			LoaderMgr.SetMaxWWWCount(3);
		}
	}

	[Fact]
	public void ShellDataIsSavedAndLoadedAgain() {
		using (var w = new World()) {
			var version = w.install + "/assets/version.txt";
			// version.txt now says clientIdx 1. In ShellData, "abc" for clientIdx must not replace
			// it, and of the two UDID lines the later one wins.
			File.WriteAllText(version, File.ReadAllText(version).Replace("\"clientIdx\":0", "\"clientIdx\":1"));
			Directory.CreateDirectory(w.data);
			File.WriteAllText(w.data + "/ShellData.txt", "clientIdx|abc\nUDID|111\nUDID|222\n");
			w.Start();
			Assert.Equal(1, Framework.s_version.GetInt("clientIdx", 0));
			Assert.Equal("222", ShellData.GetStr("UDID"));
			Assert.True(w.Until(() => w.Stats().Contains("ClientStart")));
			ShellData.SetInt("resolution", 720);
			ShellData.SetStr("name", "Ann");
			// Loading again from the saved file must give back both values set just before.
			ShellData.Load();
			Assert.Equal(720, ShellData.GetInt("resolution"));
			Assert.Equal("Ann", ShellData.GetStr("name"));
		}
	}

	[Fact]
	public void HelpersServeTheGame() {
		using (var w = new World()) {
			// With the server's cvm folder gone, the game still starts on the installed files.
			Directory.Delete(w.server + "/1-1/cvm", true);
			w.Start();
			Assert.True(w.Until(w.Started));
			Assert.NotNull(Framework.FindShader("Unlit"));
			Assert.IsType<Texture2D>(Framework.GetImgFromAB("Hero/Knight"));
			Assert.IsType<GameObject>(Framework.GetAudioFromAB("click"));
			var lstColumn = new List<string>();
			// A list passed to QueryDB is filled with the column names.
			Assert.True(Framework.QueryDB("select * from UpdaterDB", lstColumn).Read());
			Assert.Equal(new[] { "id", "str" }, lstColumn);
			var canvas = GameObject.Find("/Global/Canvas").transform;
			MsgBox.Create("a", "b", null);
			// After MsgBox.Create, the confirm box is the only child of the canvas.
			// DestroyChildren clears it, as the check after LoadScene confirms.
			Assert.Equal("Confirm", Framework.GetChildren(canvas).Single().name);
			Framework.DestroyChildren(canvas);
			var text = new GameObject("Rich").AddComponent<Text>();
			Assert.Equal("<b>x</b>", Framework.SetRichText(text, "<b>x</b>"));
			var loaded = false;
			// Loading a scene runs the callback and removes root objects made earlier, such as
			// Rich.
			Framework.LoadScene("Town", () => loaded = true);
			Assert.True(w.Until(() => loaded));
			Assert.Empty(Framework.GetChildren(canvas));
			Assert.False(GameObject.Find("Rich"));
			var id = Framework.GetDeviceID();
			// The device ID is kept in ShellData as UDID.
			Assert.Equal(id, ShellData.GetStr("UDID"));
			Directory.CreateDirectory(w.Raw("AB"));
			File.WriteAllText(w.Raw("AB/x"), "?");
			Framework.ClearAllCache();
			// ClearAllCache leaves no file anywhere under the cache folder.
			Assert.Empty(Directory.GetFiles(w.Raw(""), "*", SearchOption.AllDirectories));
		}
	}
}

} // namespace Tests
