/*
 * Runs the startup load. Begin stores a progress callback and a finish callback, then downloads
 * ResList.txt and hands the parsed list to FileMgr. It then starts three steps: the hot-update
 * DLL, the config tables and the asset bundles. A shared countdown set to 3 goes down as each step
 * reports through OnOneGameInitFinish, and the finish callback runs when it reaches zero. Config
 * tables and bundles already held by Framework are reused unless Updater.s_changed is set.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using UnityEngine;

using Ionic.Zlib;
using LitJson;

using Debug = UnityEngine.Debug;

namespace Shell
{
	public class Loader
	{
		static int _initGameCount = 0;
		static Action<int,int> _cbkLoad;
		static Action _onLoadFinish;
		static int _totalLeftCount = 0;
		static int _totalCount = 0;

		public Loader()
		{
		}

		/// <summary>
		/// The callbacks are kept in static fields, so a second Begin replaces them for any load
		/// still running.
		/// </summary>
		public static void Begin(Action<int,int> cbkLoad,Action onLoadFinish)
		{
			_cbkLoad = cbkLoad;
			_onLoadFinish = onLoadFinish;

			OnUpdateOk();
		}

		static void Test()
		{
			Json j = new Json();
			j.Init("{\"i\":1,\"x\":2}");
			Debug.Log(j.Dump());
			Debug.Log(j.GetStr("xx","aaaaa"));

			Debug.Log(-1);
			Debug.Log(0);
			Debug.Log(1);

			Color c;
			ColorUtility.TryParseHtmlString("#FF0000",out c);
			Debug.Log(c.ToString());
		}

		static void OnUpdateOk()
		{
			InitResList();
		}

		static void OnOneGameInitFinish()
		{
			// Reports beyond the countdown are logged and ignored, so this path cannot run the
			// finish callback a second time.
			if (_initGameCount <= 0)
			{
				Debug.LogError("_initGameCount <= 0 ");
				return;
			}

			_initGameCount--;
			if (_initGameCount <= 0)
			{
				_onLoadFinish();
			}
		}

		static void InitResList()
		{
			WWWLoader wwwLoader = new WWWLoader(false);
			wwwLoader.Add("ResList.txt");
			wwwLoader.onOneFinish = 
				delegate(WWW www) 
				{
					Dictionary<string,FileItem> resList = FileMgr.ParseResList(www.text);
					FileMgr.SetResList(resList);
				};
			// InitRes runs only after the res list is set, because the later steps query
			// FileMgr.FileInResList.
			wwwLoader.onAllFinish = InitRes;
			wwwLoader.Begin();
		}

		static void InitRes()
		{
			// Must equal the number of steps started below, each of which reports through
			// OnOneGameInitFinish.
			_initGameCount = 3;
			InitDLL();
			InitXml();
			InitMainAB();
		}

		static void InitMainAB()
		{
			Debug.Log("is AB");
			if (Framework.s_dicAB != null && !Updater.s_changed)
			{
				OnOneGameInitFinish();
				return;
			}

			if (Framework.s_dicAB != null)
			{
				foreach (KeyValuePair<string,AssetBundle> kvp in Framework.s_dicAB)
				{
					AssetBundle ab = kvp.Value;
					// Unload(true) also destroys objects already loaded from each bundle before
					// the set is rebuilt.
					ab.Unload(true);
				}
				Framework.s_dicAB = null;
			}

			LoadAllDependencyAB();
		}

		static void LoadMultiAsset(string prefix,List<string> lstAllNames)
		{
			// Probes suffixes 1 to 9 without stopping at a gap; with tex1 and tex3 listed, both
			// are added.
			for (int i = 1; i <= 9; i ++)
			{
				string s = prefix + i;
				if (FileMgr.FileInResList("AB/"+ s))
				{
					lstAllNames.Add(s);
				}
			}
		}

		static object s_lock = new object();
		static IEnumerator DoLoadAB(string s)
		{
			string fullPath = FileMgr.GetABPath(s);
			AssetBundleCreateRequest req = AssetBundle.LoadFromFileAsync(fullPath);
			yield return req;
			AssetBundle ab = req.assetBundle;
			Framework.s_dicAB.Add(s,ab);
			if (s == "sd")
			{
				// sv 要手动预热
				TimeRuler tr = new TimeRuler();
				ShaderVariantCollection svc = ab.LoadAsset("assets/shader/sv.shadervariants") as ShaderVariantCollection;
				tr.Print("load svc in ");
				svc.WarmUp();
				tr.Print("warm svc in ");
			}
			// Each finished bundle lowers the remaining count. With 12 bundles, the third to
			// finish reports (3, 12).
			_totalLeftCount--;
			_cbkLoad(_totalCount - _totalLeftCount,_totalCount);
			if (_totalLeftCount == 0)
			{
				_tr.Print(" load all ab in ");
				_tr = null;

				OnOneGameInitFinish();
			}
		}

		static TimeRuler _tr;
		static void LoadAllDependencyAB()
		{
			Framework.s_dicAB = new Dictionary<string, UnityEngine.AssetBundle>();

			// 加载所有AB
			List<string> lstAllNames = new List<string>();

			lstAllNames.Add("img/hero");
			lstAllNames.Add("img/item");
			lstAllNames.Add("img/other");
			lstAllNames.Add("img/skill");
			lstAllNames.Add("img/soldier");
			lstAllNames.Add("sd");
			lstAllNames.Add("font");
			lstAllNames.Add("audio");
			lstAllNames.Add("otherres");
			
			LoadMultiAsset("tex",lstAllNames);
			LoadMultiAsset("mat",lstAllNames);
			LoadMultiAsset("fbx",lstAllNames);

			for (int i = 1; i <= 9; i ++)
			{
				string s = "ui_000" + i;
				if (FileMgr.FileInResList("AB/"+ s))
				{
					lstAllNames.Add(s);
				}
			}

			// Reports zero progress before any bundle loads. The totals are set before the
			// coroutines start, so every decrement counts down from the full list.
			_cbkLoad(0,lstAllNames.Count);

			_totalCount = lstAllNames.Count;
			_totalLeftCount = _totalCount;
			_tr = new TimeRuler();
			for (int i = 0,imax = lstAllNames.Count; i < imax; ++i)
			{
				string assetName = lstAllNames[i];
				Framework.Coroutine(DoLoadAB(assetName));
			}
		}

		static void InitXml()
		{
			if (Framework.s_xmls != null && !Updater.s_changed)
			{
				OnOneGameInitFinish();
				return;
			}

			Framework.s_xmls = new LitJson.JsonData();

			WWWLoader wwwLoader = new WWWLoader(false);
			int count = 2;
			// Files are taken in order starting at cfg2, and the scan stops at the first one
			// missing from the res list.
			for (; count < 100; ++count)
			{
				string s = "Cfg/cfg" + count + ".bin";
				if (FileMgr.FileInResList(s))
				{
					wwwLoader.Add(s);
				}
				else
				{
					break;
				}
			}

			// With cfg2 to cfg4 present, count stops at 5 and three decodes are awaited. When none
			// are present this is 0, and the step reports at once.
			int leftCnt = count - 2;
			if (leftCnt == 0)
			{
				OnOneGameInitFinish();
				return;
			}

			wwwLoader.onOneFinish =
			delegate (WWW www)
				{
					// leftCnt is captured by the delegate, so every decode completion counts down
					// the same variable.
					DecodeXml(www.bytes, 
						delegate()
						{
							--leftCnt;
							if (leftCnt <= 0)
							{
								OnOneGameInitFinish();
							}
						}
					);
				};
			// Completion is driven by the decode callbacks, not by the downloads finishing.
			wwwLoader.onAllFinish = delegate(){};

			wwwLoader.Begin();
		}

		static void DecodeXml(byte[] byteArray,Action cbk)
		{
			ThreadMB.RunAsync(
				delegate
				{
					byte[] decompressedBytes = Zlib.Decompress(byteArray,0,-1);
					string con = System.Text.Encoding.Default.GetString(decompressedBytes);

					LitJson.JsonData json = LitJson.JsonMapper.ToObject(con);
					// The lock serializes writes to Framework.s_xmls between decodes that may run
					// at the same time. For each top-level key only element 0 is stored, and a key
					// found in two files keeps whichever merge ran last.
					lock (s_lock)
					{
						foreach (string name in json.Keys)
						{
							var value = json[name][0];

							Framework.s_xmls[name] = value;
						}
					}

					// The completion callback goes through RunOnMainThread, so InitXml's countdown
					// is changed from there.
					ThreadMB.RunOnMainThread(cbk);
				}
			);
		}

		static void InitDLL()
		{
			Framework.s_hot.Load(OnOneGameInitFinish);
		}
	}
}
