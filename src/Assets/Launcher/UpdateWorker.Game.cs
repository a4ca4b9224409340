/*
 * Carries the launcher from the version check to the start of the game. ResourceCheckUpdate
 * compares the server file list with the local one and asks the player when the download is large.
 * It then fetches changed files, or one patch archive, into DownloadDir and copies them into
 * ResDir. After that it rewrites the version files and drops resources the server no longer lists,
 * and BeginClient loads the client assembly and hands over to its Driver component. When only a
 * new store package will do, the player is sent to the store instead.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Reflection;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine.UI;

partial class UpdateWorker : MonoBehaviour
{
	private void BeginClient()
	{
        StartCoroutine(DllClientStart());
	}

    /// <summary>
    /// Loads Client.dll.bytes from the persistent copy if there is one, otherwise from the package.
    /// The bytes come from a bundled TextAsset when the file is a bundle, otherwise from the raw
    /// data.
    /// </summary>
    IEnumerator DllClientStart()
    {
        WWW www = BeginLoadResource("Managed/Client.dll.bytes");
        yield return www;
        while (!www.isDone && string.IsNullOrEmpty(www.error))
        {
            yield return null;
        }

        byte[] bytes;
        if (www.assetBundle != null && www.assetBundle.mainAsset is TextAsset)
        {
            bytes = (www.assetBundle.mainAsset as TextAsset).bytes;
        }
        else
        {
            bytes = www.bytes;
        }

		LogDebug("主程序集加载完毕：" + CRC32String(bytes));
		Assembly cliAsm = null;
		// A malformed image leaves cliAsm null and is reported with its CRC, for comparison with
		// the file list. Other load errors are not caught here.
		try { cliAsm = Assembly.Load(bytes); } catch (BadImageFormatException) { }
        if (cliAsm != null)
        {
            // GetType with true throws if the assembly has no Driver type. Adding the component
            // starts the game; the launcher's camera, canvas and this object are destroyed about a
            // second later.
            Type type = cliAsm.GetType("Driver", true);
            GameObject go = new GameObject("Driver");
            go.AddComponent(type);

            DestorySelf();
			m_totalProgress = 100;
            LogUser("遊戲讀入啟動中,請稍後...","");
            if (www.assetBundle != null)
            {
                www.assetBundle.Unload(false);
            }
        }
        else
        {
            LogError("主程序集解析失败", "");
			SendLogServer(1018, "主程序集解析失败 " + CRC32String(bytes));
        }
    }

	/// <summary>
	/// Alternative start path: loads a scene named Driver additively instead of loading an
	/// assembly.
	/// </summary>
	void SceneClientStart()
	{		
		LogUser("遊戲啟動中,請稍後...");
		Application.LoadLevelAdditive("Driver"); 
		DestorySelf ();
	}

	/// <summary>
	/// Drawn only after Init detected five touches or A, D and G held at once. The layout is
	/// written for 960x640 and scaled to the actual screen.
	/// </summary>
	void OnGUI ()
	{
		if (!m_debuging)
		{
			return;
		}


		GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width/960f,Screen.height/640f,1));

		GUILayout.Space (30);		
		// On Enter, the typed digits are hashed with CRC32String and compared with this fixed
		// string. Until they match, only the keypad is shown.
		if(m_passwordCRC != "927F9E58")
		{
			//数字键盘
			GUILayout.BeginHorizontal (); GUILayout.Space(120);
			if(GUILayout.Button("7",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "7"; }
			if(GUILayout.Button("8",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "8"; }
			if(GUILayout.Button("9",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "9"; }
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal (); GUILayout.Space(120);
			if(GUILayout.Button("4",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "4"; }
			if(GUILayout.Button("5",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "5"; }
			if(GUILayout.Button("6",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "6"; }
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal (); GUILayout.Space(120);
			if(GUILayout.Button("1",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "1"; }
			if(GUILayout.Button("2",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "2"; }
			if(GUILayout.Button("3",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "3"; }
			GUILayout.EndHorizontal();
			
			GUILayout.BeginHorizontal (); GUILayout.Space(120);
			if(GUILayout.Button("0",GUILayout.Height(80),GUILayout.Width(80))){ m_password += "0"; }
			if(GUILayout.Button("Clear",GUILayout.Height(80),GUILayout.Width(80))){ m_password = ""; }
			if(GUILayout.Button("Enter",GUILayout.Height(80),GUILayout.Width(80))){ m_passwordCRC = CRC32String(Encoding.UTF8.GetBytes(m_password)); m_password = ""; }
			GUILayout.EndHorizontal();		
		}
		else
		{
			GUILayout.BeginHorizontal (); GUILayout.Space(120);
			GUILayout.BeginVertical ();
			// Init skipped the version check in debug mode, so leaving debug mode starts it here.
			// The flags below must be set before this button is pressed.
			if (GUILayout.Button ("退出調試模式", GUILayout.Height (80))) {
				m_debuging = false;
				//检查服务器上的版本
				StartCoroutine (BeginCheckServerVersion ());
			}
			
			//跳过更新只限于当前版本
			if (GUILayout.Button ("跳過更新", GUILayout.Height (80))) {
				m_debugSkipUpdate = true;
			}
			
			if (GUILayout.Button ("清空SD卡", GUILayout.Height (80))) {
				// With no argument this empties the whole persistent-data folder, version records
				// included.
				SdClearDirectory ();
			}
			
			if (GUILayout.Button ("使用測試更新位址", GUILayout.Height (80))) {
				m_useDebugUpdateVersion = true;
			}			

            if (GUILayout.Button("使用測試伺服器列表", GUILayout.Height(80)))
            {
                Global.useDebugServerlistUrl = true;
            }
			GUILayout.EndVertical ();
			GUILayout.EndHorizontal ();
		}
	}

    #region version
    /// <summary>
    /// Reads the versions and lists that BeginCheckServerVersion stored in Global.Dic, so it must
    /// run after that. A null serverVersionDic means the full server list; PcCheckUpdate passes its
    /// own copy instead. It ends in BeginClient unless the player quits, integration throws, or a
    /// store prompt holds it.
    /// </summary>
    private IEnumerator ResourceCheckUpdate(Dictionary<string, string> serverVersionDic = null)
    {
		m_totalProgress = 0;
		string updateUrl = Global.Dic["UpdateUrl"].ToString();
		Dictionary<string, string> localVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
		Dictionary<string, string> outsideDic = Global.Dic.ContainsKey("OutsideDic") ? Global.Dic["OutsideDic"] as Dictionary<string, string> : null;
		string serverVersion = Global.Dic["ServerVersion"].ToString();
		string serverSmallVersion = Global.Dic["ServerSmallVersion"].ToString();
		string serverVersionPatch = Global.Dic["ServerVersionPatch"].ToString();
		int.TryParse(Global.Dic["UpdateMode"].ToString(), out m_updateMode);
		// UpdateMode 1 adds the single patch archive to the per-file downloads. An unparsable
		// value leaves m_updateMode at 0.
		m_needPatch = m_updateMode == 1 ? 1 : 0;
        if (serverVersionDic == null)
        {
            serverVersionDic = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;
        }

        // Recording the package version lets the next Init keep the persistent files instead of
        // clearing them. A failed write is only reported.
        try
		{
			SdCreateDirectory(InfoDir);
			File.WriteAllText(SdRootPath + InfoDir + "AppVersion.txt", "Version=" + Global.appVersion);
        }
        catch (Exception ex)
        {
            SendLogServerUnique(1012, ex.Message);
        }

        if (NeedUpdate())
        {
			m_totalProgress = 8;
            Dictionary<string, string> serverFileSizeDic = null;
            // BeginCheckServerVersion has usually fetched this already; if not, it is downloaded
            // here with retries.
            if (!Global.Dic.ContainsKey("ServerFileSizeDic"))
			{
				IEnumerator fileSizeLoader = BeginSafeDownload(updateUrl + serverVersion + "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp(), ReadSimpleConfig, 1011);
				while (serverFileSizeDic == null)
				{
					fileSizeLoader.MoveNext();
					serverFileSizeDic = fileSizeLoader.Current as Dictionary<string, string>;
					yield return null;
				}
				Global.Dic["ServerFileSizeDic"] = serverFileSizeDic;
			}
			else
			{
				serverFileSizeDic = Global.Dic["ServerFileSizeDic"] as Dictionary<string, string>;
			}

            //开始检查下载队列
            m_totalProgress = 9;

			int downloadKBSize = 0;
            List<string> downloadList = new List<string>();
            List<string> localResList = new List<string>();
            IEnumerator itor = serverVersionDic.GetEnumerator();

            while (itor.MoveNext())
            {
                var keypair = (KeyValuePair<string, string>)(itor.Current);
                //确认本地资源情况
                if (outsideDic != null && outsideDic.ContainsKey(keypair.Key))
                {
                    //外部资源不检查
                    continue;
                }
                // An entry needs work when its local value differs or is absent. It always joins
                // localResList for the later copy step. It is downloaded only if DownloadDir lacks
                // a copy whose CRC equals the listed value, so an interrupted update reuses the
                // files it already verified.
                string localVersion = localVersionDic.ContainsKey (keypair.Key) ? localVersionDic[keypair.Key] : null;
                if (localVersion != keypair.Value)
                {
                    //与本地版本不同需要下载
                    localResList.Add(keypair.Key);
                    //而且下载区也没有最新的
                    if (SdExists(DownloadDir + keypair.Key) && CRC32String(File.ReadAllBytes(SdRootPath + DownloadDir + keypair.Key)) == keypair.Value)
                    {
                        continue;
                    }
                    else{
						downloadList.Add(keypair.Key);
                    }
                }
            }

			//真正需要下载的内容
            m_totalProgress = 10;
			// Files missing from the size list count as 0.
			int totalKBSize = 0;
            for (int i = 0; i < downloadList.Count; i++)
            {
                int size = 0;
                if (serverFileSizeDic.ContainsKey(downloadList[i]))
                {
                    int.TryParse(serverFileSizeDic[downloadList[i]], out size);
                }
                totalKBSize += size;
            }

			totalKBSize += downloadKBSize;
			// The sum is divided by 1024 for display. 3,145,728 gives 3072, which is at least
			// 1024, so it shows as 3 MB. 500 gives 0, which is raised to 1 KB.
			float showDownloadSize = Mathf.Max(1, totalKBSize / 1024);
			string downloadSizeMark = "KB";
            //大小单位适配
            if (showDownloadSize >= 1024)
            {
                showDownloadSize = showDownloadSize / 1024;
                downloadSizeMark = "MB";
            }

            string netTipInfo = "";
            //检查更新网路状态
            if (Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork)
            {
                netTipInfo = "當前網路為本地網路（WiFi）\n";
            }
            if (Application.internetReachability == NetworkReachability.ReachableViaCarrierDataNetwork)
            {
                netTipInfo = "當前網路為移動網路（2G/3G/4G），確定下載更新資源將產生流量消耗，土豪請無視\n";
            }
            
            // On Wi-Fi, a small package that has no CurrentVersion.txt yet starts downloading
            // without any prompt.
            bool isAutoUpdate = false;
            //对于wifi第一次更新不提示
			if(Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork && IsSmallPkgNotUpdated())
            {
                LogDebug("小包且第一次通过wifi下载资源，开始更新");
                m_downloadState = DownloadState.AgreeDownload;
                m_panelTip.SetActive(false);
            }
            else
            {
                //提示更新
                if (totalKBSize > 1024 * 1024 * 2)
                {
                    // The prompt appears only when the summed sizes exceed 2*1024*1024
                    // (2,097,152); anything at or below that updates silently.
                    LogUser("獲取更新日誌");
                    m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
                    yield return m_www;
                    while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
                    {
                        yield return null;
                    }

                    string log = "";
                    if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
                    {
                        log = (m_www.assetBundle.mainAsset as TextAsset).text;
                    }
                    else if (!string.IsNullOrEmpty(m_www.text))
                    {
                        log = m_www.text;
                    }

                    if (m_www.assetBundle != null)
                    {
                        m_www.assetBundle.Unload(false);
                    }
                    m_www.Dispose();
                    m_www = null;
                    LogUser("確認下載");

					// A <smallpkgtip> block replaces the whole log only for a small package that
					// has no recorded persistent app version. In every case the block is then
					// removed, so other players never see it. Singleline lets the block span
					// several lines.
					Regex smallpkgtip = new Regex("<smallpkgtip>(.*)</smallpkgtip>", RegexOptions.Singleline);
					Match tipMatch = smallpkgtip.Match(log);	
					string sdVersion = Global.Dic.ContainsKey("SdAppVersion") ? Global.Dic["SdAppVersion"].ToString() : null;
					if (tipMatch.Success && (string.IsNullOrEmpty(sdVersion)) && Global.Dic["GameDefineIsSmallPkg"].ToString() == "1")
					{
						log = tipMatch.Groups[1].Value;
					}

					log = smallpkgtip.Replace(log, "");

                 
                    ShowTipPanel(string.Format(netTipInfo + "最新版本為" + serverVersion + "，需要下載約{0}{1}\n\n{2}", showDownloadSize.ToString("0.##"), downloadSizeMark, log), () => {
                        //ok
                        m_downloadState = DownloadState.AgreeDownload;
                        m_panelTip.SetActive(false);
                    }, () => {
                        //cancel
                        m_downloadState = DownloadState.DenyDownload;
                        m_panelTip.SetActive(false);
                    });
                    // Waits for the panel's buttons; choosing cancel quits the app.
                    while (m_downloadState == DownloadState.WaitChoosen)
                    {
                        yield return 0;
                    }
                    //用户取消
                    if (m_downloadState == DownloadState.DenyDownload)
                    {
                        LogUser("用戶取消下載");
                        Application.Quit();
                        yield break;
                    }
                }
                else
                {
                    //更新包小于1024K，开始静默更新
                    LogDebug("更新包小于1024K，开始静默更新");
                    m_downloadState = DownloadState.AgreeDownload;
                    isAutoUpdate = true;
                }
            }

            // The tip image appears for prompted downloads and Wi-Fi first-time downloads, but not
            // for silent updates.
            if (!isAutoUpdate && m_imgUpdateTip)
			{
				m_imgUpdateTip.gameObject.SetActive(true);
			}

			LogUser("開始下載...");
			m_isDownloading = true;
			// Update turns these counters into the percentage: 10 plus 88 times downloaded KB over
			// m_downloadKBSizeMax. A finished download therefore reads 98, which matches the value
			// set afterward.
			m_downloadKBSizeMax = totalKBSize / 1024;
			m_totalProgress = 10;
			m_downloadKBSize = 0;
			m_downloadFiles = 0;
			m_downloadFilesMax = downloadList.Count;
			LogDebug("待下载数量:" + m_downloadFilesMax);

			if (m_needPatch == 1)
			{
				byte[] patch = null;
				string versionCodeUrl = updateUrl + serverVersionPatch;
				// The patch archive is fetched without a CRC check. ReceiveData unpacks it into
				// DownloadDir, and every file found there afterward joins localResList so that
				// integration copies it too.
				IEnumerator patchLoader = BeginSafeDownload(versionCodeUrl + "/" + patch_dir + "/" + serverVersionPatch + ".dat", ReadBytes, 1013);
				m_downloadFilesMax += 1;
				m_downloadingKBSize = downloadKBSize / 1024;
				while (patch == null)
				{
					patchLoader.MoveNext();
					patch = patchLoader.Current as byte[];
					yield return null;
				}
				ReceiveData(patch, patch.Length);
				var paths = Directory.GetFiles(SdRootPath + DownloadDir, "*", SearchOption.AllDirectories);
				foreach (var path in paths)
				{
					var file = path.Replace(SdRootPath + DownloadDir, "");
					if (!localResList.Contains(file))
					{
						localResList.Add(file);
					}
				}
				m_downloadFiles += 1;
				m_downloadKBSize += (downloadKBSize / 1024);
			}

			//开始下载
			for (int i = 0; i < downloadList.Count; i++)
			{
				int size = 0;
				if (serverFileSizeDic.ContainsKey(downloadList[i]))
				{
					int.TryParse(serverFileSizeDic[downloadList[i]], out m_downloadingKBSize);
				}
				m_downloadingKBSize = m_downloadingKBSize / 1024;
				m_downloadFileName = downloadList[i];
				byte[] fileData = null;
				string versionCodeUrl = updateUrl + serverVersion;
				// Each file is checked against the CRC in the server list. BeginSafeDownload
				// retries it until it matches or the player quits.
				IEnumerator fileLoader = BeginSafeDownload(versionCodeUrl + "/" + downloadList[i], ReadBytes, 1013, serverVersionDic[downloadList[i]]);
				while (fileData == null)
				{
					fileLoader.MoveNext();
					fileData = fileLoader.Current as byte[];
					yield return null;
				}
				//---save---
				SdSaveFile(DownloadDir + downloadList[i], fileData);
				m_downloadFiles += 1;
				if (serverFileSizeDic.ContainsKey(downloadList[i]))
				{
					int.TryParse(serverFileSizeDic[downloadList[i]], out size);
				}
				m_downloadKBSize += (size / 1024);
			}

			m_totalProgress = 98;

			if (m_btnStopDownload != null)
			{
				m_btnStopDownload.gameObject.SetActive(false);
			}

			m_downloadingKBSize = 0;
			m_isDownloading = false;

			LogUser("下載完畢");

			//开始整合资源
			LogUser("整合資源");
			// Copies every pending entry from DownloadDir into ResDir. Entries whose temp file is
			// missing are logged and skipped.
			try
			{
				for (int i = 0; i < localResList.Count; i++)
				{
					//将每个待替换文件从下载目录移动过去
					var srcPath = SdRootPath + DownloadDir + localResList[i];
					var destPath = SdRootPath + ResDir + localResList[i];
					SdCreateDirectory(ResDir + localResList[i]);
					if (File.Exists(srcPath))
					{
						File.Copy(srcPath, destPath, true);
						LogDebug("资源整合", "拷贝" + srcPath + "到" + destPath);
					}
					else{
						LogDebug("资源不存在", srcPath);
					}
				}
			}
			catch (Exception ex)
			{
                SendLogServerUnique(1015, ex.Message);//先不区分组，包含已经加入的异常经常
				LogUser("整合資源出錯");
				// Stopping here leaves the old version files in place, so the next launch repeats
				// the check and reuses the verified temp files.
				yield break;
			}
			//开始保存
			LogUser("保存檔案列表", SdRootPath + InfoDir + "FileList.txt");
			// Written in the format ReadSimpleConfig reads back, with =outside appended for
			// outside entries. Init can then rebuild both LocalVersionDic and OutsideDic from this
			// file.
			StringBuilder fileListSb = new StringBuilder();
			foreach (var keypair in serverVersionDic)
			{
				if (outsideDic != null && outsideDic.ContainsKey(keypair.Key))
				{
					fileListSb.AppendLine(keypair.Key + "=" + keypair.Value + "=" + "outside");
				}
				else{
					fileListSb.AppendLine(keypair.Key + "=" + keypair.Value);
				}
			}
			StringBuilder fileSizeSb = new StringBuilder();
			foreach (var keypair in serverFileSizeDic)
			{
				fileSizeSb.AppendLine(keypair.Key + "=" + keypair.Value);
			}

			try
			{
				// The version files are written only after the copy step finished without an
				// exception.
				File.WriteAllText(SdRootPath + InfoDir + "FileList.txt", fileListSb.ToString());
				File.WriteAllText(SdRootPath + InfoDir + "FileSize.txt", fileSizeSb.ToString());
				LogUser("保存版本號", serverVersion);
				Global.currentVersion = serverVersion;
				Global.Dic["currentSmallVersion"] = serverSmallVersion;
				File.WriteAllText(SdRootPath + InfoDir + "CurrentVersion.txt", "Version=" + serverVersion);
				File.WriteAllText(SdRootPath + InfoDir + "CurrentSmallVersion.txt", "SmallVersion=" + serverSmallVersion);
			}
			catch (Exception ex)
			{
                SendLogServerUnique(1016, ex.Message);//先不区分组，包含已经加入的异常经常
			}

			try
			{
				LogUser("移除臨時下載目錄");
				// Removes the temp folder, then deletes from ResDir every resource that the old
				// local list had and the new server list lacks.
				SdDeleteDirectory(DownloadDir);

				//删除过期资源
				foreach (string localKey in localVersionDic.Keys)
				{
					if (!serverVersionDic.ContainsKey(localKey))
					{
						//服务器已经不存在的
						if (SdExists(ResDir + localKey))
						{
							File.Delete(SdRootPath + ResDir + localKey);
							LogDebug("删除过期资源", SdRootPath + ResDir + localKey);
						}
					}
				}
			}
			catch (Exception ex)
			{
                SendLogServerUnique(1017, ex.Message);//先不区分组，包含已经加入的异常经常
			}
			//从正式目录中比较，确保集合最新
			Global.Dic["LocalVersionDic"] = new Dictionary<string, string>(serverVersionDic);//本地静态资源文件列表
			Global.Dic["LocalFileSizeDic"] = new Dictionary<string, string>(serverFileSizeDic);//本地静态资源大小文件列表
		}
		else
		{
            // No resource update is due here. When the big version differs, iOS and Android
            // players see the update log and a store link.
            if (Application.platform == RuntimePlatform.IPhonePlayer && NeedPackageUpdate())
            {
                //弹对话框提示去appstore下载新包
                LogUser("等待整包更新確認");
                m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
                yield return m_www;
                while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
                {
                    yield return null;
                }

                string log = "";
                if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
                {
                    log = (m_www.assetBundle.mainAsset as TextAsset).text;
                }
                else if (!string.IsNullOrEmpty(m_www.text))
                {
                    log = m_www.text;
                }

                if (m_www.assetBundle != null)
                {
                    m_www.assetBundle.Unload(false);
                }
                m_www.Dispose();
                m_www = null;
                m_downloadState = DownloadState.WaitChoosen;

                string iOSUpdateAddress = "";
                if (Global.Dic.ContainsKey("iOSUpdateAddress") && Global.Dic["iOSUpdateAddress"] != null)
                {
                    iOSUpdateAddress = Global.Dic["iOSUpdateAddress"].ToString();
                }
                else
                {
                    LogUser("新包更新位址為空");
                    yield break;
                }
                // The OK button only opens the store, and no callback changes m_downloadState. The
                // loop below therefore holds the coroutine, and BeginClient is not reached.
                ShowTipPanel(string.Format("最新版本為{0}，點擊更新前往AppStore下載\n\n{1}", serverVersion, log), () =>
                {
                    Application.OpenURL(iOSUpdateAddress);
                }, null);

                while (m_downloadState == DownloadState.WaitChoosen)
                {
                    yield return 0;
                }
            }
            else if (Application.platform == RuntimePlatform.Android && NeedPackageUpdate())
            {
                //弹对话框提示去google play下载新包
                LogUser("等待整包更新確認");
                m_www = BeginDownload(updateUrl + serverVersion + "/UpdateLog.txt?id=" + GetTimeStamp());
                yield return m_www;
                while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
                {
                    yield return null;
                }

                string log = "";
                if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
                {
                    log = (m_www.assetBundle.mainAsset as TextAsset).text;
                }
                else if (!string.IsNullOrEmpty(m_www.text))
                {
                    log = m_www.text;
                }

                if (m_www.assetBundle != null)
                {
                    m_www.assetBundle.Unload(false);
                }
                m_www.Dispose();
                m_www = null;
                m_downloadState = DownloadState.WaitChoosen;

                string googleEnAddress = "";
                if (Global.Dic.ContainsKey("googleEnAddress") && Global.Dic["googleEnAddress"] != null)
                {
                    googleEnAddress = Global.Dic["googleEnAddress"].ToString();
                }
                else
                {
                    LogUser("google新包更新位址為空");
                    yield break;
                }
                ShowTipPanel(string.Format("最新版本為{0}，點擊更新前往Google商店下載\n\n{1}", serverVersion, log), () =>
                {
                    Application.OpenURL(googleEnAddress);
                }, null);

                while (m_downloadState == DownloadState.WaitChoosen)
                {
                    yield return 0;
                }
            }
            else
            {
                // Reached when the versions already match, or when the check produced no server
                // version. In the second case it stops before the client starts.
                if (string.IsNullOrEmpty(serverVersion))
				{
					LogUser("獲取最新版本號出錯");
					yield break;
				}
				else{
					LogUser("已經是最新版本");
				}
            }
		}
		// 99 stays on screen until the client assembly takes over.
		m_totalProgress = 99;
		
		BeginClient();
    }
    #endregion
}
