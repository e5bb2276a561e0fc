/*
 * These tests cover smaller rules: Json's loose reads, Zlib at an offset and AllFinish's single
 * callback, tested on their own. The rest use a World to follow failure branches of the update,
 * and each compares the resulting box text, files or flags with what the shell should show. Those
 * branches are failed and retried downloads, a pack missing on the server, skipped maintenance, a
 * config with no CRCs, new code after the game ran, a missing config file and an exception on a
 * worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zlib;
using Shell;
using UnityEngine;
using Xunit;

namespace Tests {
/// The rules, branches and error paths that the jobs rest on.
public class RuleTests {
	const string BOX = "/Global/Canvas/Confirm/Text";

	[Fact]
	public void JsonReadsLooselyAndRoundTrips() {
		var json = new Json();
		// Reads are loose. The string "7" gives the int 7, the number 3 gives the string "3" and
		// an object gives its JSON text. A null, an object read as an int, or a missing key gives
		// the default.
		json.Init("{\"n\":3,\"s\":\"7\",\"o\":{\"a\":1},\"z\":null}");
		Assert.Equal(3, json.GetInt("n", -1));
		Assert.Equal(7, json.GetInt("s", -1));
		Assert.Equal("3", json.GetStr("n", "d"));
		Assert.Equal("{\"a\":1}", json.GetStr("o", "d"));
		Assert.Equal("d", json.GetStr("z", "d"));
		Assert.Equal(-1, json.GetInt("o", -1));
		Assert.Equal(-1, json.GetInt("missing", -1));
		json.SetStr("s", "x");
		json.SetInt("m", 5);
		var again = new Json();
		// Dump and Init again must keep the values set.
		again.Init(json.Dump());
		Assert.Equal("x", again.GetStr("s", "d"));
		Assert.Equal(5, again.GetInt("m", 0));
		var fresh = new Json();
		// A Json never given Init answers with defaults.
		Assert.Equal("d", fresh.GetStr("s", "d"));
	}

	[Fact]
	public void ZlibReadsFromAnOffsetAndRejectsOtherData() {
		var packed = ZlibStream.CompressBuffer(new byte[] { 1, 2, 3 });
		var withHead = new byte[] { 9, 9 }.Concat(packed).ToArray();
		Assert.Equal(new byte[] { 1, 2, 3 }, Zlib.Decompress(withHead, 2, -1));
		// A length of -1 reads to the end. A given length ignores the extra byte 7 after the
		// stream.
		Assert.Equal(new byte[] { 1, 2, 3 }, Zlib.Decompress(withHead.Concat(new byte[] { 7 }).ToArray(), 2, packed.Length));
		// Bytes that are not a zlib stream throw.
		Assert.ThrowsAny<Exception>(() => Zlib.Decompress(new byte[] { 77, 90, 144, 0, 3, 0 }, 0, -1));
	}

	[Fact]
	public void AllFinishCallsOnceFromManyThreads() {
		var calls = 0;
		var af = new AllFinish(100, () => Interlocked.Increment(ref calls));
		Parallel.For(0, 100, i => af.FinishOne());
		// The call after the hundredth must not run the callback again, and the hundred parallel
		// calls run it once.
		af.FinishOne();
		Assert.Equal(1, calls);
	}

	[Fact]
	public void FailedDownloadsAreListedThenFetchedAgain() {
		using (var w = new World().Start()) {
			var cdn = w.server + "/1-1/cdn/0";
			// Both files get tex2's CRC, so tex1 fails its check and tex2, once moved away, gives
			// 404.
			var crc = Server.Content.Crc(File.ReadAllBytes(cdn + "/AB/tex2"));
			var dir = Framework.s_version.GetStr("rootCvm", string.Empty).Replace("root", "1-1/cdn/0");
			var lst = new List<DownloadFile> {
				new DownloadFile(dir, "AB/tex1", crc, true, true),
				new DownloadFile(dir, "AB/tex2", crc, true, true),
			};
			File.Move(cdn + "/AB/tex2", cdn + "/AB/tex2.bak");
			var done = 0;
			DownloadMB.Download(lst, () => done++);
			Assert.True(w.Until(() => done == 1));
			Assert.Equal(new[] { "AB/tex1,crc", "AB/tex2,404" }, DownloadMB.lstError.Select(f => f.shortFile + "," + f.error));
			// A file that fails its CRC is not left in the cache.
			Assert.False(File.Exists(w.Raw("AB/tex1")));
			File.Move(cdn + "/AB/tex2.bak", cdn + "/AB/tex2");
			// Only the listed failures are fetched again. The callback runs a second time, and
			// tex1 still fails.
			DownloadMB.ReDownload();
			Assert.True(w.Until(() => done == 2));
			Assert.Equal(new[] { "AB/tex1" }, DownloadMB.lstError.Select(f => f.shortFile));
			Assert.True(File.Exists(w.Raw("AB/tex2")));
		}
	}

	[Fact]
	public void UnknownPackGetsErrorTwo() {
		using (var w = new World()) {
			// Renaming the pack folder changes the error code's last number to 2.
			Directory.Move(w.server + "/1-1", w.server + "/1-2");
			w.Start();
			Assert.True(w.Until(() => w.Text(BOX) == "Network error(1,1,2)"));
		}
	}

	[Fact]
	public void SkipMaintainPassesAndMissingCrcsGiveErrorFour() {
		using (var w = new World()) {
			var version = w.install + "/assets/version.txt";
			// skipMaintain 1 lets the start pass maintenance, and afterwards it reads 0.
			File.WriteAllText(version, File.ReadAllText(version).TrimEnd('}') + ",\"skipMaintain\":1}");
			var small = w.server + "/1-1/cvm/0/SmallConfig.txt";
			File.WriteAllText(small, File.ReadAllText(small).TrimEnd('}') + ",\"maintaining\":\"true\"}");
			w.Start();
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			Assert.Equal(0, Framework.s_version.GetInt("skipMaintain", -1));
			// A config holding only the maintenance flag gives error code 4.
			File.WriteAllText(small, "{\"maintaining\":\"false\"}");
			Framework.Restart();
			Assert.True(w.Until(() => w.Text(BOX) == "Network error(1,1,4)"));
		}
	}

	[Fact]
	public void NewCodeAfterTheGameRanAsksForAReloadThatQuits() {
		using (var w = new World().Start()) {
			Assert.True(w.Until(() => GameObject.Find("Notify")));
			w.Click("/Global/Canvas/Updater/Notify/Button");
			Assert.True(w.Until(w.Started));
			var cdn = w.server + "/1-1/cdn/0/Cfg/cfg0.bin";
			var cvm = w.server + "/1-1/cvm/0/";
			// One byte is appended to cfg0.bin. Its line in ResList, assumed to be the first, and
			// crcResList in SmallConfig are then rewritten to match, so the shell sees new code.
			File.WriteAllBytes(cdn, File.ReadAllBytes(cdn).Concat(new byte[] { 0 }).ToArray());
			var bin = File.ReadAllBytes(cdn);
			var lines = File.ReadAllLines(cvm + "ResList.txt");
			lines[0] = "Cfg/cfg0.bin," + Server.Content.Crc(bin) + "," + bin.Length;
			File.WriteAllText(cvm + "ResList.txt", string.Join("\n", lines) + "\n");
			var json = new Json();
			json.Init(File.ReadAllText(cvm + "SmallConfig.txt"));
			json.SetStr("crcResList", Server.Content.Crc(File.ReadAllBytes(cvm + "ResList.txt")));
			File.WriteAllText(cvm + "SmallConfig.txt", json.Dump());
			Framework.Restart();
			// The game had already run, so the shell asks for a restart, and its button quits.
			Assert.True(w.Until(() => w.Text(BOX) == "Restart the game to finish the update"));
			w.Click("/Global/Canvas/Confirm/Button");
			Assert.True(Host.quit);
		}
	}

	[Fact]
	public void GameLoadsWithNoConfigFileListed() {
		using (var w = new World()) {
			Directory.Delete(w.server + "/1-1/cvm", true);
			var resList = w.install + "/assets/ResList.txt";
			// With cfg2.bin dropped from the installed list, the game still starts and s_xmls is
			// left empty.
			File.WriteAllLines(resList, File.ReadAllLines(resList).Where(l => !l.StartsWith("Cfg/cfg2.bin")));
			w.Start();
			Assert.True(w.Until(w.Started));
			Assert.Empty(Framework.s_xmls.Keys);
		}
	}

	[Fact]
	public void WhatAWorkerThrowsShowsTheErrorBoxAndIsSent() {
		using (var w = new World()) {
			// A config that is not zlib throws on a worker; the ZlibException reaches the error
			// box and the log requests.
			File.WriteAllText(w.install + "/assets/Cfg/cfg1.bin", "not zlib");
			w.Start();
			Assert.True(w.Until(() => GameObject.Find("/Global/Canvas/Error")));
			Assert.StartsWith("ZlibException", w.Text("/Global/Canvas/Error/Text"));
			Assert.True(w.Until(() => w.Stats().Contains("/client-log/new  ZlibException")));
		}
	}
}

} // namespace Tests
