/*
 * Decides whether an update is needed and starts ResourceCheckUpdate in a way that depends on the
 * platform. Android calls into the current activity and then checks against the full server list.
 * Other platforms first verify the persisted resources and then check only the two managed
 * assemblies.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

partial class UpdateWorker : MonoBehaviour
{
    /// <summary>
    /// Reports download progress when the app is backgrounded in the middle of a download.
    /// </summary>
    public void OnApplicationPause(bool isPause)
    {
        if (isPause && m_isDownloading)
        {
            SendLogServer(1020, "下载资源时玩家离开app,下载进度：{0}KB/{1}KB,文件名:{2})", m_downloadKBSize, m_downloadKBSizeMax, m_downloadFileName);
        }
    }

	private bool IsSmallPkgNotUpdated()
	{
		return Global.Dic.ContainsKey ("GameDefineIsSmallPkg") && Global.Dic ["GameDefineIsSmallPkg"].ToString () == "1" &&
			!SdExists (InfoDir + "CurrentVersion.txt");
	}

	/// <summary>
	/// A server version ending in 999 always updates. Otherwise a pending store package blocks any
	/// update. Failing that, an update is triggered by a different version, by a non-empty small
	/// version that differs (1.2/1 vs 1.2/2), or by a small package that has never updated.
	/// </summary>
	private bool NeedUpdate ()
	{
		string serverVersion = Global.Dic ["ServerVersion"].ToString ();
		string serverSmallVersion = Global.Dic ["ServerSmallVersion"].ToString ();
		string currentSmallVersion = Global.Dic ["currentSmallVersion"].ToString ();

		if (serverVersion.EndsWith ("999")) {
			return true;
		}
		return !NeedPackageUpdate() && (((Global.currentVersion != serverVersion || (!string.IsNullOrEmpty (serverSmallVersion) &&
			Global.currentVersion == serverVersion && currentSmallVersion != serverSmallVersion)) &&
			!string.IsNullOrEmpty(serverVersion)) || IsSmallPkgNotUpdated ());
	}

	/// <summary>
	/// True only when both big versions are known and differ, so an empty side never forces a store
	/// update.
	/// </summary>
	private bool NeedPackageUpdate ()
	{
        string currentVersion = Global.Dic ["LocalBigVersion"].ToString ();
        string serverVersion = Global.Dic ["ServerBigVersion"].ToString ();
		return !string.IsNullOrEmpty(currentVersion) && !string.IsNullOrEmpty(serverVersion) && currentVersion != serverVersion;
	}	

	private void FnSdkCheckUpdate ()
	{
        AndroidJavaClass pluginClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo = pluginClass.GetStatic<AndroidJavaObject>("currentActivity");
        jo.Call("setAndroidCallbackUnityObjectName", gameObject.name);
		jo.Call ("setDebug", true.ToString ());
		jo.Call ("checkUpdate");
		jo.Call ("OpenLog");
		jo.Call ("StartLoadingLog");

		SetParamsInSdk ();

        // ResourceCheckUpdate starts at once with the full server list, without waiting for any
        // SDK reply.
        StartCoroutine(ResourceCheckUpdate(null));
    }

	void SetParamsInSdk ()
	{

	}

    /// <summary>
    /// Every message, listed or not, ends the same way: another ResourceCheckUpdate run with the
    /// full server list.
    /// </summary>
    void AndroidCheckUpdate(string msg)
    {
        LogDebug("【SDK回调】AndroidCheckUpdate",msg);
		switch (msg) {
		case "onNotSDCard":
                
                break;
        case "onNotNewVersion":
				break;
        case "onNormalUpdateLoading":
				break;
        case "onNetWorkError":

				break;
        case "onForceUpdateLoading":

				break;
        case "onException":

				break;
        case "onCheckVersionFailure":

				break;
		case "onCancelNormalUpdate":
				
				break;
		}
        
        StartCoroutine(ResourceCheckUpdate(null));
    }

    private void PcCheckUpdate()
    {
        string sdAppVersion = Global.Dic.ContainsKey("SdAppVersion") ? Global.Dic["SdAppVersion"].ToString() : null;
		var localVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
		var serverVersionDic = Global.Dic["ServerVersionDic"] as Dictionary<string, string>;
		var localCopyVersionDic = new Dictionary<string, string> (localVersionDic);
        // This copy is passed on as the server list, so apart from these two assemblies every
        // entry equals the local one and nothing else is downloaded. If either key is missing from
        // the server list, a KeyNotFoundException is thrown.
        localCopyVersionDic["Managed/Client.dll.bytes"] = serverVersionDic["Managed/Client.dll.bytes"];
        localCopyVersionDic["Managed/UpdateWorker.dll.bytes"] = serverVersionDic["Managed/UpdateWorker.dll.bytes"];

        //如果没有记录上一个应用包版本，或者包已经改变
        if (string.IsNullOrEmpty(sdAppVersion) || sdAppVersion != Global.appVersion)
        {
            // Runs when the persistent app version is missing or differs from the package's. Each
            // file under ResDir is hashed and deleted unless the server list holds the same CRC
            // under its relative path.
            LogUser("校驗本地資源");
            try
            {
                string[] resPaths = new string[0];
                if (Directory.Exists(SdRootPath + ResDir))
                {
                    resPaths = Directory.GetFiles(SdRootPath + ResDir, "*", SearchOption.AllDirectories);
                }
                for (int i = 0; i < resPaths.Length; i++)
                {
                    m_msg = "校驗本地資源(" + i + "/" + resPaths.Length + ")";
                    resPaths[i] = resPaths[i].Replace('\\', '/');
                    string res = resPaths[i].Replace(SdRootPath + ResDir, "");
                    if (!serverVersionDic.ContainsKey(res) || serverVersionDic[res] != CRC32String(File.ReadAllBytes(resPaths[i])))
                    {
                        //删除资源
                        File.Delete(resPaths[i]);
                        LogDebug("校验删除：" + resPaths[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error during verification wipes ResDir entirely, so no half-verified file is
                // left behind.
                SdClearDirectory(ResDir);
                LogError("本地校验出错，资源全部清除", "", ex.ToString());
            }
        }
        
        StartCoroutine(ResourceCheckUpdate(localCopyVersionDic));
    }
}
