  /*
   * Runs a startup update screen as a chain of asynchronous callbacks. It loads background images
   * and localized strings, then asks a root server for the cvm and cdn hosts. It checks that the
   * cached raw files still agree with the loader's copies and downloads the remote SmallConfig. It
   * diffs that config and ResList against local copies, downloads changed resources, deletes
   * removed ones and may rebuild the database from Cfg/cfg1.bin. It then runs the game loader, may
   * show a notice and finally starts the hot logic. Each step calls the next from its completion
   * callback, and every network failure shows a retry box that re-enters the failed step.
   */
  using UnityEngine;
  using UnityEngine.UI;

  using System;
  using System.IO;
  using System.Collections;
  using System.Collections.Generic;

  namespace Shell
  {
      /// <summary>
      /// MonoBehaviour attached to the Shell/Updater prefab; it owns every label and image of the
      /// update screen and drives the whole update flow through its private methods.
      /// </summary>
      public class Updater : MonoBehaviour
      {
          /// <summary>
          /// Single pending callback for DelayCall; Delay runs it once and clears it.
          /// </summary>
          private System.Action _delayHandler;
          private Text _tStatus;
          private Text _tTip;
          private Text _tProgress;
          private GameObject _goProgress;
          private RawImage _riBg;
          private RawImage _riDiZhi;
          private RawImage _riBanWen;

          /// <summary>
          /// Mask over the progress bar whose width is scaled by the current fraction; its full
          /// width is captured in Init as _maskWidth.
          /// </summary>
          private RectTransform _rtProgressMask;

          /// <summary>
          /// Full width of the progress mask at Init, so a fraction p gives a mask width of
          /// _maskWidth * p.
          /// </summary>
          private float _maskWidth;
          /// <summary>
          /// Time.time at which Update may show the next tip; it starts at 0, so the first tip
          /// appears on the first frame after tips are loaded.
          /// </summary>
          private float _nextTime;
          private string _netError = "Net Error";
          private string _fileError = "File Error";
          private string _noWifiWarning = "No Wifi Warning {0}";
          private string _checking = "Checking";
          private string _updating = "Updating";
          private string _loading = "Loading";
          private string _maintaining = "Maintaining";
          private string _needReload = "Need Reload";
          private string _retry = "Retry";
          private string _ok = "Ok";
          /// <summary>
          /// Tip texts collected from UpdaterDB rows whose id starts with "tip"; Update rotates
          /// through them.
          /// </summary>
          private List<string> _lstTip = new List<string>();

          /// <summary>
          /// Index of the tip shown last; -1 means none yet, so the first random pick is never
          /// rejected.
          /// </summary>
          private int _lastIdx = -1;

          /// <summary>
          /// Set by LoadLocalResList to true when this run found resource files to download, and
          /// reset to false by Begin.
          /// </summary>
          public static bool s_changed = false;
          /// <summary>
          /// Entry point: instantiates the prefab from Resources, parents it under /Global/Canvas
          /// with worldPositionStays false so the prefab keeps its local layout, then calls Init,
          /// which starts the chain.
          /// </summary>
          public static void Begin()
          {
              s_changed = false;
              GameObject go = UnityEngine.Object.Instantiate(Resources.Load("Shell/Updater") as GameObject);
              go.name = "Updater";
              GameObject goCanvas = GameObject.Find("/Global/Canvas");
              go.transform.SetParent(goCanvas.transform, false);
              Updater updater = go.GetComponent<Updater>();
              updater.Init();
          }

          /// <summary>
          /// Caches the screen's child components by path, clears the status and hides the progress
          /// bar, then starts LoadImage; the prefab must contain BG, DiZhi, BanWen and Frame with
          /// Status, Tip and Progress/Text and Progress/Mask.
          /// </summary>
          private void Init()
          {
              GameObject goContent = gameObject;
              _riBg = goContent.transform.FindChild("BG").GetComponent<RawImage>();
              _riDiZhi = goContent.transform.FindChild("DiZhi").GetComponent<RawImage>();
              _riBanWen = goContent.transform.FindChild("BanWen").GetComponent<RawImage>();
              Transform tFrame = goContent.transform.FindChild("Frame");
              _tStatus = tFrame.FindChild("Status").GetComponent<Text>();
              _tTip = tFrame.FindChild("Tip").GetComponent<Text>();
              _goProgress = tFrame.FindChild("Progress").gameObject;
              _tProgress = _goProgress.transform.FindChild("Text").GetComponent<Text>();
              _rtProgressMask = _goProgress.transform.FindChild("Mask").GetComponent<RectTransform>();
              // Captured before any progress is shown, while the mask still has its prefab width.
              _maskWidth = _rtProgressMask.rect.width;

              // Starts the screen blank; the checking status appears only after the localized
              // strings are read.
              SetStatus(string.Empty, EStatusType.Normal);
              ShowProgress(false);
              _tTip.text = _needReload;
              _tTip.text = string.Empty;
              LoadImage();
          }

          /// <summary>
          /// Loads three images through a WWWLoader and assigns them by the order they were added
          /// (index 0 is the background), then continues with LoadUpdaterText once all three
          /// finish.
          /// </summary>
          private void LoadImage()
          {
              Debug.Log("LoadImage");
              WWWLoader loader = new WWWLoader(false);
              loader.Add("loading_bg.png");
              loader.Add("dizhi.png");
              loader.Add("banwen.png");
              // The textures are read by index, so the Add order above must match these three
              // assignments.
              loader.onAllFinish = delegate()
              {
                  _riBg.texture = loader.GetNodeByIdx(0).texture;
                  _riDiZhi.texture = loader.GetNodeByIdx(1).texture;
                  _riBanWen.texture = loader.GetNodeByIdx(2).texture;
                  LoadUpdaterText();
              };
              loader.Begin();
          }

          /// <summary>
          /// Reads every row of the UpdaterDB table and overrides the default English strings by
          /// id; a missing row leaves its default in place, and any id starting with "tip" is
          /// appended to the tip list, so several rows such as tip1 and tip2 all become tips.
          /// </summary>
          private void LoadUpdaterText()
          {
              SqliteDatabase db = Framework.GetDB();
              DataTable dt = db.ExecuteQuery("select * from UpdaterDB");
              while (dt.Read())
              {
                  string id = dt.GetString("id");
                  string str = dt.GetString("str");
                  // Unknown ids that do not start with "tip" are silently ignored.
                  switch (id)
                  {
                      case "netError":
                          _netError = str;
                          break;
                      case "fileError":
                          _fileError = str;
                          break;
                      case "noWifiWarning":
                          _noWifiWarning = str;
                          break;
                      case "checking":
                          _checking = str;
                          break;
                      case "updating":
                          _updating = str;
                          break;
                      case "loading":
                          _loading = str;
                          break;
                      case "maintaining":
                          _maintaining = str;
                          break;
                      case "needReload":
                          _needReload = str;
                          break;
                      case "retry":
                          _retry = str;
                          break;
                      case "ok":
                          _ok = str;
                          break;
                      default:
                          {
                              if (id.StartsWith("tip"))
                              {
                                  _lstTip.Add(str);
                              }
                          }
                          break;
                  }
              }

              // Runs synchronously after the query loop, so all strings are set before any status
              // or message box uses them.
              AfterUpdaterText();
          }

          private void AfterUpdaterText()
          {
              SetStatus(_checking, EStatusType.Normal);
              ReqRootCvm();
          }

          /// <summary>
          /// Asks the rootCvm URL for the cvm and cdn hosts, passing clientType and packId from
          /// s_version; both are stored in s_version for later steps.
          /// </summary>
          private void ReqRootCvm()
          {
              Debug.Log("ReqRootCvm");

              string rootCvm = Framework.s_version.GetStr("rootCvm", string.Empty);
              int clientType = Framework.s_version.GetInt("clientType", 0);
              int packId = Framework.s_version.GetInt("packId", 0);
              // Error code 1 means the HTTP call failed, code 2 means the server answered with a
              // ret_code other than 0; both retry by calling ReqRootCvm again.
              Http.Create(rootCvm).Param("clientType", clientType).Param("packId", packId).Do(delegate(bool success, string response)
              {
                  if (success)
                  {
                      Json json = new Json();
                      json.Init(response);
                      // A response without ret_code reads as -1 and is treated as an error.
                      int ret_code = json.GetInt("ret_code", -1);
                      if (ret_code != 0)
                      {
                          ShowNetErrorBox(2, ReqRootCvm);
                      }
                      else
                      {
                          string cvm = json.GetStr("cvm", string.Empty);
                          string cdn = json.GetStr("cdn", string.Empty);
                          Framework.s_version.SetStr("cvm", cvm);
                          Framework.s_version.SetStr("cdn", cdn);
                          // An empty cvm skips every update check and goes straight to loading the
                          // game; OnLoadGameFinish also skips the notice in that case.
                          if (cvm == string.Empty)
                          {
                              LoadGame();
                          }
                          else
                          {
                              CheckFile();
                          }
                      }
                  }
                  else
                  {
                      ShowNetErrorBox(1, ReqRootCvm);
                  }
              });
          }

          /// <summary>
          /// Checks that the cached raw directory is consistent before updating, and reports the
          /// first problem to OnCheckFile as a file name, or an empty string when all is well.
          /// </summary>
          private void CheckFile()
          {
              Debug.Log("CheckFile");
              string rawSmallConfigFile = FileMgr.GetCacheRawPath() + "/SmallConfig.txt";
              string rawBigConfigFile = FileMgr.GetCacheRawPath() + "/BigConfig.txt";
              string rawResListFile = FileMgr.GetCacheRawPath() + "/ResList.txt";
              // With no cached SmallConfig the raw cache must be empty; an empty or newly created
              // directory passes, otherwise the first file found is reported with an "unknown_"
              // prefix.
              if (!File.Exists(rawSmallConfigFile))
              {
                  if (!Directory.Exists(FileMgr.GetCacheRawPath()))
                  {
                      Directory.CreateDirectory(FileMgr.GetCacheRawPath());
                  }
                  // The search includes subdirectories, so a stray file at any depth fails the
                  // check.
                  string[] fileList = Directory.GetFiles(FileMgr.GetCacheRawPath(), "*.*", SearchOption.AllDirectories);
                  if (fileList.Length == 0)
                  {
                      OnCheckFile(string.Empty);
                  }
                  else
                  {
                      string file = fileList[0];
                      // Strips the cache root and its separator, e.g. root + "/Cfg/a.bin" becomes
                      // "Cfg/a.bin".
                      file = file.Substring(FileMgr.GetCacheRawPath().Length + 1);
                      OnCheckFile("unknown_" + file);
                  }
              }
              else
              {
                  // The cached SmallConfig is compared against the SmallConfig and ResList that
                  // the WWWLoader returns, referred to below as the Apk copies.
                  Json jsonRawSmallConfig = new Json();
                  jsonRawSmallConfig.Init(File.ReadAllText(rawSmallConfigFile));
                  WWWLoader loader = new WWWLoader(true);
                  loader.Add("SmallConfig.txt");
                  loader.Add("ResList.txt");
                  loader.onAllFinish = delegate()
                  {
                      Json jsonApkSmallConfig = new Json();
                      jsonApkSmallConfig.Init(loader.GetNodeByIdx(0).text);

                      // If the Apk and cached configs disagree on BigConfig, the cached BigConfig
                      // must exist; if they agree, a cached BigConfig is redundant and is deleted.
                      if (jsonApkSmallConfig.GetStr("crcBigConfig", string.Empty) != jsonRawSmallConfig.GetStr("crcBigConfig", string.Empty))
                      {
                          if (!File.Exists(rawBigConfigFile))
                          {
                              OnCheckFile("BigConfig");
                              return;
                          }
                      }
                      else
                      {
                          if (File.Exists(rawBigConfigFile))
                          {
                              File.Delete(rawBigConfigFile);
                          }
                      }

                      // Same rule for ResList: a differing crc requires the cached ResList, and an
                      // equal crc deletes it.
                      if (jsonApkSmallConfig.GetStr("crcResList", string.Empty) != jsonRawSmallConfig.GetStr("crcResList", string.Empty))
                      {
                          if (!File.Exists(rawResListFile))
                          {
                              OnCheckFile("ResList");
                              return;
                          }
                      }
                      else
                      {
                          if (File.Exists(rawResListFile))
                          {
                              File.Delete(rawResListFile);
                          }
                      }

                      // No cached ResList means the cache relies on the Apk list only, so there is
                      // nothing more to verify.
                      if (!File.Exists(rawResListFile))
                      {
                          OnCheckFile(string.Empty);
                      }
                      else
                      {
                          Dictionary<string, FileItem> dicRawResList = FileMgr.ParseResList(File.ReadAllText(rawResListFile));
                          Dictionary<string, FileItem> dicApkResList = FileMgr.ParseResList(loader.GetNodeByIdx(1).text);

                          // Each cached ResList entry whose crc differs from the Apk entry (or
                          // that is missing from the Apk list, giving an empty crc) must exist in
                          // the raw cache; the first one missing is reported.
                          foreach (KeyValuePair<string, FileItem> kv in dicRawResList)
                          {
                              string crcRaw = kv.Value.crc;
                              string crcApk = string.Empty;
                              FileItem fItem = null;
                              dicApkResList.TryGetValue(kv.Key, out fItem);
                              if (fItem != null)
                              {
                                  crcApk = fItem.crc;
                              }
                              if (crcRaw != crcApk)
                              {
                                  if (!File.Exists(FileMgr.GetCacheRawPath() + "/" + kv.Key))
                                  {
                                      OnCheckFile(kv.Key);
                                      return;
                                  }
                              }
                          }

                          OnCheckFile(string.Empty);
                      }
                  };
                  loader.Begin();
              }
          }

          /// <summary>
          /// An empty name continues to the remote config; otherwise all caches are cleared, the
          /// failure is logged, and the File Error box's OK still continues to ReqRemoteSmallConfig
          /// with the cleared cache.
          /// </summary>
          private void OnCheckFile(string fileFail)
          {
              Debug.Log("OnCheckFile:" + fileFail);
              if (fileFail == string.Empty)
              {
                  ReqRemoteSmallConfig();
              }
              else
              {
                  Framework.ClearAllCache();
                  Framework.SendLog("CheckFile Error." + fileFail);
                  MsgBox.Create(_fileError, _ok, ReqRemoteSmallConfig);
              }
          }

          /// <summary>
          /// Downloads SmallConfig.txt from cvm/clientIdx into the temp cache and decides between
          /// the maintenance box, an error box and the local comparison.
          /// </summary>
          private void ReqRemoteSmallConfig()
          {
              Debug.Log("ReqRemoteSmallConfig");
              string cvm = Framework.s_version.GetStr("cvm", string.Empty);
              int clientIdx = Framework.s_version.GetInt("clientIdx", 0);
              string dir = cvm + "/" + clientIdx;

              List<DownloadFile> lstDown = new List<DownloadFile>();

              DownloadFile fData = new DownloadFile(dir, "SmallConfig.txt", string.Empty, false, false);
              lstDown.Add(fData);

              // Code 3 retries through DownloadMB.ReDownload rather than by calling this method
              // again.
              DownloadMB.Download(lstDown, delegate()
              {
                  if (DownloadMB.lstError.Count > 0)
                  {
                      ShowNetErrorBox(3, DownloadMB.ReDownload);
                  }
                  else
                  {
                      string response = File.ReadAllText(FileMgr.GetCacheTempPath() + "/SmallConfig.txt");
                      Debug.LogFormat("ReqRemoteSmallConfig ,response={0}", response);
                      Json jsonData = new Json();
                      jsonData.Init(response);
                      string crcBigConfig = jsonData.GetStr("crcBigConfig", string.Empty);
                      string crcResList = jsonData.GetStr("crcResList", string.Empty);
                      string maintaining = jsonData.GetStr("maintaining", string.Empty);
                      int skipMaintain = Framework.s_version.GetInt("skipMaintain", 0);
                      // Maintenance blocks progress only when the remote says "true" and
                      // skipMaintain is 0; Retry fetches the config again, and an empty
                      // maintainStr falls back to the localized text.
                      if (maintaining == "true" && skipMaintain == 0)
                      {
                          string maintainStr = jsonData.GetStr("maintainStr", string.Empty);
                          if (maintainStr == string.Empty)
                          {
                              maintainStr = _maintaining;
                          }
                          MsgBox.Create(maintainStr, _retry, ReqRemoteSmallConfig);
                      }
                      else if (crcBigConfig == string.Empty || crcResList == string.Empty)
                      {
                          // A config missing either crc is treated as a network error (code 4) and
                          // re-requested.
                          ShowNetErrorBox(4, ReqRemoteSmallConfig);
                      }
                      else
                      {
                          // skipMaintain is reset on first use, so it bypasses maintenance for a
                          // single pass.
                          if (skipMaintain == 1)
                          {
                              Framework.s_version.SetInt("skipMaintain", 0);
                          }
                          LoadLocalSmallConfig(jsonData);
                      }
                  }
              });
          }

          /// <summary>
          /// Compares the remote SmallConfig crcs with the local SmallConfig loaded through
          /// WWWLoader and downloads only the BigConfig and ResList files whose crcs differ.
          /// </summary>
          private void LoadLocalSmallConfig(Json jsonRemoteSmallConfig)
          {
              Debug.Log("LoadLocalSmallConfig");

              WWWLoader loader = new WWWLoader(false);
              loader.Add("SmallConfig.txt");
              loader.onOneFinish = delegate(WWW www)
              {
                  string response = www.text;
                  Json jsonLocalSmallConfig = new Json();
                  jsonLocalSmallConfig.Init(response);
                  string crcLocalBigConfig = jsonLocalSmallConfig.GetStr("crcBigConfig", string.Empty);
                  string crcLocalResList = jsonLocalSmallConfig.GetStr("crcResList", string.Empty);
                  // A local config without both crcs deletes the cached SmallConfig and shows a
                  // box whose OK has no callback, so the flow stops here.
                  if (crcLocalBigConfig == string.Empty || crcLocalResList == string.Empty)
                  {
                      if (File.Exists(FileMgr.GetCacheRawPath() + "/SmallConfig.txt"))
                      {
                          File.Delete(FileMgr.GetCacheRawPath() + "/SmallConfig.txt");
                      }
                      MsgBox.Create("read SmallConfig.txt error!", "ok", null);
                      return;
                  }

                  string crcRemoteBigConfig = jsonRemoteSmallConfig.GetStr("crcBigConfig", string.Empty);
                  string crcRemoteResList = jsonRemoteSmallConfig.GetStr("crcResList", string.Empty);
                  string cvm = Framework.s_version.GetStr("cvm", string.Empty);
                  int clientIdx = Framework.s_version.GetInt("clientIdx", 0);
                  string dir = cvm + "/" + clientIdx;
                  List<DownloadFile> lstDown = new List<DownloadFile>();
                  // Nothing is queued when both crcs match, and the game loads without rewriting
                  // the cached SmallConfig.
                  if (crcRemoteBigConfig != crcLocalBigConfig)
                  {
                      DownloadFile fBigCfg = new DownloadFile(dir, "BigConfig.txt", crcRemoteBigConfig, false, false);
                      lstDown.Add(fBigCfg);
                  }
                  if (crcRemoteResList != crcLocalResList)
                  {
                      DownloadFile fResCfg = new DownloadFile(dir, "ResList.txt", crcRemoteResList, false, false);
                      lstDown.Add(fResCfg);
                  }
                  if (lstDown.Count == 0)
                  {
                      LoadGame();
                  }
                  else
                  {
                      DownloadMB.Download(lstDown, delegate()
                      {
                          if (DownloadMB.lstError.Count > 0)
                          {
                              ShowNetErrorBox(5, DownloadMB.ReDownload);
                          }
                          else
                          {
                              // BigConfig goes straight from temp to the raw cache.
                              if (crcRemoteBigConfig != crcLocalBigConfig)
                              {
                                  MoveFileFromTempToCache("BigConfig.txt");
                              }
                              // With ResList unchanged the remote SmallConfig is saved now;
                              // otherwise it is saved only in OnUpdateResOk, after every changed
                              // resource has downloaded, so an interrupted update leaves the old
                              // config and the next run diffs again.
                              if (crcRemoteResList == crcLocalResList)
                              {
                                  FileMgr.SaveToFile(FileMgr.GetCacheRawPath() + "/SmallConfig.txt", jsonRemoteSmallConfig.Dump());
                                  LoadGame();
                              }
                              else
                              {
                                  // The new ResList is staged in the cache root, not the raw
                                  // cache; LoadLocalResList reads it from there and OnUpdateResOk
                                  // moves it into the raw cache.
                                  string dest = FileMgr.GetCachePath() + "/ResList.txt";
                                  if (File.Exists(dest))
                                  {
                                      File.Delete(dest);
                                  }
                                  File.Move(FileMgr.GetCacheTempPath() + "/ResList.txt", dest);
                                  LoadLocalResList(jsonRemoteSmallConfig);
                              }
                          }
                      });
                  }
              };
              loader.Begin();
          }

          /// <summary>
          /// Returns whether a file's crc differs between the two lists; a file missing from a list
          /// counts as an empty crc, so a file absent from both is unchanged and one present in
          /// only one list counts as changed.
          /// </summary>
          private bool IsChanged(Dictionary<string, FileItem> dicLocal, Dictionary<string, FileItem> dicRemote, string file)
          {
              string crcLocal = string.Empty;
              string crcRemote = string.Empty;
              FileItem item;
              dicLocal.TryGetValue(file, out item);
              if (item != null)
              {
                  crcLocal = item.crc;
              }
              dicRemote.TryGetValue(file, out item);
              if (item != null)
              {
                  crcRemote = item.crc;
              }

              return crcRemote != crcLocal;
          }

          /// <summary>
          /// Diffs the local ResList against the staged remote one, downloads new and changed files
          /// from cdn/clientIdx, and passes the removed entries and the cfg0/cfg1 change flags to
          /// OnUpdateResOk.
          /// </summary>
          private void LoadLocalResList(Json jsonRemoteSmallConfig)
          {
              Debug.Log("LoadLocalResList");

              WWWLoader loader = new WWWLoader(false);
              loader.Add("ResList.txt");
              loader.onOneFinish = delegate(WWW www)
              {
                  Dictionary<string, FileItem> dicLocalResList = FileMgr.ParseResList(www.text);
                  // Reads the remote list staged by LoadLocalSmallConfig in the cache root.
                  Dictionary<string, FileItem> dicRemoteResList = FileMgr.ParseResList(File.ReadAllText(FileMgr.GetCachePath() + "/ResList.txt"));

                  // These flags are taken before downloading; cfg1 decides whether the database is
                  // rebuilt and cfg0 whether a restart is required.
                  bool hascfg0 = IsChanged(dicLocalResList, dicRemoteResList, "Cfg/cfg0.bin");
                  bool hascfg1 = IsChanged(dicLocalResList, dicRemoteResList, "Cfg/cfg1.bin");

                  List<FileItem> downs = new List<FileItem>();
                  List<FileItem> del = new List<FileItem>();
                  // A remote entry is downloaded when it is new or its crc differs from the local
                  // entry.
                  foreach (KeyValuePair<string, FileItem> kv in dicRemoteResList)
                  {
                      FileItem fRemote = kv.Value;
                      if (dicLocalResList.ContainsKey(kv.Key))
                      {
                          FileItem fLocal = dicLocalResList[kv.Key];
                          if (fRemote.crc != fLocal.crc)
                          {
                              downs.Add(fRemote);
                          }
                      }
                      else
                      {
                          downs.Add(fRemote);
                      }
                  }

                  // A local entry with no remote counterpart is scheduled for deletion from the
                  // raw cache.
                  foreach (KeyValuePair<string, FileItem> kv in dicLocalResList)
                  {
                      if (!dicRemoteResList.ContainsKey(kv.Key))
                      {
                          del.Add(kv.Value);
                      }
                  }

                  Debug.LogFormat("diff:{0},del:{1}", downs.Count, del.Count);
                  // Set from the diff alone, before the download succeeds.
                  s_changed = downs.Count > 0;
                  if (downs.Count > 0)
                  {
                      SetStatus(_updating, EStatusType.Normal);
                      string cdn = Framework.s_version.GetStr("cdn", string.Empty);
                      int clientIdx = Framework.s_version.GetInt("clientIdx", 0);
                      string dir = cdn + "/" + clientIdx;
                      List<DownloadFile> lstDown = new List<DownloadFile>();
                      // Sum of the listed sizes of all queued files, used for the progress total
                      // and the mobile-data warning.
                      long totalSize = 0;
                      for (int i = 0, iMax = downs.Count; i < iMax; ++i)
                      {
                          FileItem fRemote = downs[i];
                          DownloadFile fDown = new DownloadFile(dir, fRemote.shortFile, fRemote.crc, true, true);
                          lstDown.Add(fDown);
                          totalSize += fRemote.size;
                      }
                      // Wrapped in an Action so it can run either immediately or from the warning
                      // box's OK button.
                      Action downAction = delegate()
                      {
                          DownloadMB.Download(lstDown, delegate()
                          {
                              if (DownloadMB.lstError.Count > 0)
                              {
                                  DownloadFile f = DownloadMB.lstError[0];
                                  string errorCode = f.shortFile + "," + f.crc + "," + f.error;
                                  // The error code names the first failed file as
                                  // "shortFile,crc,error" instead of a numeric step code.
                                  ShowNetErrorBox(errorCode, DownloadMB.ReDownload);
                              }
                              else
                              {
                                  OnUpdateResOk(hascfg0, hascfg1, jsonRemoteSmallConfig, del);
                              }
                          }, delegate(long curSize,long deltaSize)
                              {
                                  SetDownProgress(curSize, totalSize, deltaSize);
                              });
                      };
                      // On a carrier data connection the user must confirm the download size, e.g.
                      // 3,145,728 bytes shows as "3MB" in the warning text.
                      if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
                      {
                          string msg = string.Format(_noWifiWarning, GetKMB(totalSize));
                          MsgBox.Create(msg, _ok, downAction);
                      }
                      else
                      {
                          downAction();
                      }
                  }
                  else
                  {
                      OnUpdateResOk(hascfg0, hascfg1, jsonRemoteSmallConfig, del);
                  }
              };
              loader.Begin();
          }

          /// <summary>
          /// Applies a finished resource update: deletes removed files, moves the staged ResList
          /// and saves the remote SmallConfig into the raw cache, optionally rebuilds the database,
          /// then either loads the game or asks for a restart.
          /// </summary>
          private void OnUpdateResOk(bool hascfg0, bool hascfg1, Json jsonRemoteSmallConfig, List<FileItem> del)
          {
              Debug.Log("OnUpdateResOk");
              // Only files that still exist are deleted, so an entry listed but already gone is
              // skipped.
              for (int i = 0, iMax = del.Count; i < iMax; ++i)
              {
                  FileItem fDel = del[i];
                  if (File.Exists(FileMgr.GetCacheRawPath() + "/" + fDel.shortFile))
                  {
                      File.Delete(FileMgr.GetCacheRawPath() + "/" + fDel.shortFile);
                  }
              }
              // MoveFile does nothing when the staged list is absent.
              MoveFile(FileMgr.GetCachePath() + "/ResList.txt", FileMgr.GetCacheRawPath() + "/ResList.txt");
              FileMgr.SaveToFile(FileMgr.GetCacheRawPath() + "/SmallConfig.txt", jsonRemoteSmallConfig.Dump());
              // The database is rebuilt only when cfg1 changed: it is closed first so its file can
              // be deleted, then replaced by the zlib-decompressed bytes of Cfg/cfg1.bin; if that
              // file is missing only an error is logged and no database file remains.
              if (hascfg1)
              {
                  Framework.CloseDB();
                  string dbFile = FileMgr.GetDBFile();
                  if (File.Exists(dbFile))
                  {
                      File.Delete(dbFile);
                  }
                  string cfg1 = FileMgr.GetCacheRawPath() + "/Cfg/cfg1.bin";
                  if (File.Exists(cfg1))
                  {
                      byte[] data = File.ReadAllBytes(cfg1);
                      byte[] rawData = Zlib.Decompress(data, 0, -1);
                      File.WriteAllBytes(dbFile, rawData);
                  }
                  else
                  {
                      Debug.LogError(cfg1 + " not exist");
                  }
              }
              // dllLoaded is set to 1 by StartLogic, so once the logic has started a changed cfg0
              // cannot be applied in place and the OK button quits the application.
              int dllLoaded = Framework.s_version.GetInt("dllLoaded", 0);
              if (dllLoaded == 1 && hascfg0)
              {
                  MsgBox.Create(_needReload, _ok, delegate()
                  {
                    Application.Quit();
                  });
              }
              else
              {
                  LoadGame();
              }
          }

          /// <summary>
          /// Shows the loading status, hides the download bar until the loader reports progress,
          /// and continues with OnLoadGameFinish when Loader finishes.
          /// </summary>
          private void LoadGame()
          {
              SetStatus(_loading, EStatusType.Normal);
              ShowProgress(false);
              Loader.Begin(delegate(int cur, int total)
              {
                  SetLoadProgress(cur, total);
              }, OnLoadGameFinish);
          }

          /// <summary>
          /// Fetches Notify.txt after loading and may show it before starting the logic; without a
          /// cvm, or with a clientIdx other than 0 or 1, it starts the logic at once.
          /// </summary>
          private void OnLoadGameFinish()
          {
              string cvm = Framework.s_version.GetStr("cvm", string.Empty);
              if (cvm == string.Empty)
              {
                  StartLogic();
                  return;
              }

              int clientIdx = Framework.s_version.GetInt("clientIdx", 0);
              if (clientIdx != 0 && clientIdx != 1)
              {
                  StartLogic();
                  return;
              }
              List<DownloadFile> lstDown = new List<DownloadFile>();
              string dir = cvm + "/" + clientIdx;

              DownloadFile fData = new DownloadFile(dir, "Notify.txt", string.Empty, false, false);
              lstDown.Add(fData);

              DownloadMB.Download(lstDown, delegate()
              {
                  if (DownloadMB.lstError.Count > 0)
                  {
                      ShowNetErrorBox(6, DownloadMB.ReDownload);
                  }
                  else
                  {
                    string response = File.ReadAllText(FileMgr.GetCacheTempPath() + "/Notify.txt");
                    Debug.LogFormat("ReqNotify ,response={0}", response);
                    if (response == string.Empty)
                    {
                        StartLogic();
                    }
                    else
                    {
                        Json jsonData = new Json();
                        jsonData.Init(response);
                        string type = jsonData.GetStr("type", string.Empty);
                        // Holds the text of the last notice received, used to suppress a repeated
                        // "once" notice.
                        string notifyTime = FileMgr.GetCachePath() + "/Notify.txt";
                        bool showNotify = true;
                        // A "once" notice is skipped only when its text is identical to the stored
                        // one; any change, or any other type, shows it again.
                        if (type == "once" && File.Exists(notifyTime))
                        {
                            string notifyTimeStr = File.ReadAllText(notifyTime);
                            if (notifyTimeStr == response)
                            {
                                showNotify = false;
                            }
                        }
                        // The stored copy is always replaced with the new response, whether or not
                        // it is shown.
                        if (File.Exists(notifyTime))
                        {
                            File.Delete(notifyTime);
                        }
                        File.Move(FileMgr.GetCacheTempPath() + "/Notify.txt", notifyTime);
                        if (!showNotify)
                        {
                            StartLogic();
                        }
                        else
                        {
                            Notify.Begin(jsonData, StartLogic);
                        }
                    }
                  }
              });
          }

          /// <summary>
          /// Marks the logic as loaded, which OnUpdateResOk checks for cfg0 changes, and starts it
          /// through a coroutine.
          /// </summary>
          private void StartLogic()
          {
              Framework.s_version.SetInt("dllLoaded", 1);
              Framework.Coroutine(WaitAndStartLogic());
          }

          /// <summary>
          /// Waits two frames before calling s_hot.Start.
          /// </summary>
          private IEnumerator WaitAndStartLogic()
          {
              yield return null;
              yield return null;
              Framework.s_hot.Start();
          }

          /// <summary>
          /// Moves a file and replaces any existing destination; the delete is needed because
          /// File.Move throws when the destination exists, and a missing source is ignored.
          /// </summary>
          private void MoveFile(string src, string dest)
          {
              if (!File.Exists(src))
              {
                  return;
              }
              if (File.Exists(dest))
              {
                  File.Delete(dest);
              }
              File.Move(src, dest);
          }

          /// <summary>
          /// Moves a file of the same relative name from the temp cache to the raw cache.
          /// </summary>
          private void MoveFileFromTempToCache(string file)
          {
              string src = FileMgr.GetCacheTempPath() + "/" + file;
              string dest = FileMgr.GetCacheRawPath() + "/" + file;

              MoveFile(src, dest);
          }

          /// <summary>
          /// Shows the localized network error with a Retry button that calls the given action;
          /// errorCode is an object so both step numbers (1 to 6) and the file string from
          /// LoadLocalResList can be passed.
          /// </summary>
          private void ShowNetErrorBox(object errorCode, Action action)
          {
              int clientType = Framework.s_version.GetInt("clientType", 0);
              int packId = Framework.s_version.GetInt("packId", 0);
              // For example clientType 3, packId 7 and code 2 give "Net Error(3,7,2)" with the
              // default text.
              string errorStr = _netError + string.Format("({0},{1},{2})", clientType, packId, errorCode);
              MsgBox.Create(errorStr, _retry, action);
          }

          private enum EStatusType
          {
              Normal,
              Error,
              Tip,
          }

          /// <summary>
          /// Sets the status text and its colour: white for Normal, red for Error, yellow for Tip.
          /// </summary>
          private void SetStatus(string str, EStatusType t)
          {
              if (t == EStatusType.Error)
              {
                  _tStatus.color = Color.red;
              }
              else if (t == EStatusType.Normal)
              {
                  _tStatus.color = Color.white;
              }
              else if (t == EStatusType.Tip)
              {
                  _tStatus.color = Color.yellow;
              }
              _tStatus.text = str;
          }

          private void ShowProgress(bool show)
          {
              _goProgress.SetActive(show);
          }

          /// <summary>
          /// Updates the bar during a download; a total of 0 or less leaves it untouched.
          /// </summary>
          private void SetDownProgress(long cur, long total, long delta)
          {
              if (total <= 0)
              {
                  return;
              }
              ShowProgress(true);
              // For example cur 512 and total 2048 give 0.25, so the mask is a quarter of its full
              // width.
              float percent = 1.0f * cur / total;
              percent = Mathf.Clamp01(percent);
              // A zero fraction is raised to 1% so some bar remains visible at the start.
              if (percent == 0.0f)
              {
                  percent = 0.01f;
              }
              _rtProgressMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _maskWidth * percent);
              // The speed shown is deltaSize doubled with a "/s" suffix, each value formatted by
              // GetKMB.
              _tProgress.text = string.Format("{0}/{1}({2}/s)", GetKMB(cur), GetKMB(total), GetKMB(delta * 2));
          }

          /// <summary>
          /// Updates the bar while the game loads; a total of 0 or less leaves it untouched.
          /// </summary>
          private void SetLoadProgress(int cur, int total)
          {
              if (total <= 0)
              {
                  return;
              }
              ShowProgress(true);
              float percent = 1.0f * cur / total;
              percent = Mathf.Clamp01(percent);
              if (percent == 0.0f)
              {
                  percent = 0.001f;
              }
              _rtProgressMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _maskWidth * percent);
              // The percent text is truncated to one decimal: 0.4567 gives 456.7, then 456, then
              // "45.6%"; the zero case of 0.001 shows "0.1%".
              _tProgress.text = string.Empty + (int)(percent * 1000) / 10.0f + "%";
          }

          /// <summary>
          /// Formats a byte count with two decimals truncated, not rounded, using binary units.
          /// </summary>
          private string GetKMB(long size)
          {
              float mb = Mathf.Pow(2, 20);
              float kb = Mathf.Pow(2, 10);
              string str = string.Empty;
              // The comparisons are strict, so exactly 1024 bytes prints "1024B"; 1,572,864 bytes
              // is 1.5 MB and prints "1.5MB".
              if (size > mb)
              {
                  str = (int)(size / mb * 100) / 100.0f + "MB";
              }
              else if (size > kb)
              {
                  str = (int)(size / kb * 100) / 100.0f + "KB";
              }
              else
              {
                  str = size + "B";
              }
              return str;
          }

          /// <summary>
          /// Every two seconds shows a random tip, rerolling while it equals the last one unless
          /// there is only one tip.
          /// </summary>
          private void Update()
          {
              if (_lstTip.Count > 0 && Time.time >= _nextTime)
              {
                  int idx = UnityEngine.Random.Range(0, _lstTip.Count);
                  // The reroll is skipped with a single tip, which would otherwise loop forever.
                  while (idx == _lastIdx && _lstTip.Count > 1)
                  {
                      idx = UnityEngine.Random.Range(0, _lstTip.Count);
                  }
                  _lastIdx = idx;
                  string tip = _lstTip[idx];
                  if (_tTip != null)
                  {
                      _tTip.text = tip;
                  }
                  _nextTime = Time.time + 2.0f;
              }
          }

          /// <summary>
          /// Runs the handler stored by DelayCall once and clears it, so a later Invoke of Delay
          /// with no new handler does nothing.
          /// </summary>
          private void Delay()
          {
              if (_delayHandler != null)
              {
                  _delayHandler();
                  _delayHandler = null;
              }
          }

          /// <summary>
          /// Stores one handler and schedules Delay by method name after s seconds; calling it
          /// again before the first delay fires replaces the handler, which then runs when the
          /// first delay fires.
          /// </summary>
          private void DelayCall(float s, Action handler)
          {
              _delayHandler = handler;
              Invoke("Delay", s);
          }
      }
  }
