using UnityEngine;
using System.Collections;
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Threading;

partial class UpdateWorker : MonoBehaviour
{
	private enum DownloadState
    {
        WaitChoosen = 0,
		AgreeDownload = 1,
		DenyDownload = 2,
    }
	
	#region constants
	private const string PLATFORM = "android";
	private const string APM_URL = "http://apm.example/api/apm/APM_APP_ID";
	private const int DOWNLOAD_HEADER_SIZE = 4;	
	private const int APM_DNS_EXCEPTION = 1204;
    #endregion

	private GameObject m_eventSystemGo;
	private Camera m_uiCamera;
	private GameObject m_rootCanvasGo;
	private Image m_imgUpdateTip;
	private Image m_imgProgress;
	private Image m_imgCircle;
	private Text m_txtTotalDetailProgress;
	private Text m_txtTotalProgress;
	private Text m_txtProgress;
	private Text m_txtMsg;
	private Text m_txtVersion;
	private GameObject m_panelTip;
	private Button m_btnStopDownload;
	private DownloadState m_downloadState;
	private bool m_stopDownload;
	private WWW m_www;
	private string m_wwwError;
	private string m_msg;
	private int m_totalProgress;
	private bool m_isDownloading;
	private int m_downloadFilesMax;
	private int m_downloadFiles;
	private int m_downloadKBSizeMax;
	private int m_downloadKBSize;
	private int m_downloadingKBSize;
	private string m_downloadFileName;
	private bool m_debuging;
	private bool m_debugSkipUpdate;
	private bool m_useDebugUpdateVersion;
	private int m_updateMode;
	private int m_needPatch;

	void Awake()
    {
		m_stopDownload = false;
		m_downloadState = DownloadState.WaitChoosen; 
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		m_eventSystemGo = new GameObject ("EventSystem");
		m_eventSystemGo.AddComponent<StandaloneInputModule> ();
		m_eventSystemGo.AddComponent<TouchInputModule> ();

		m_uiCamera = new GameObject ("UICamera").AddComponent<Camera> ();
		m_uiCamera.clearFlags = CameraClearFlags.Depth;
		m_uiCamera.orthographic = true;
		m_uiCamera.clearFlags = CameraClearFlags.Color;
		m_uiCamera.backgroundColor = Color.black;
		m_uiCamera.nearClipPlane = -100;
		m_uiCamera.farClipPlane = 100;
		m_uiCamera.depth = 10;
		float screenRatio = (float)Screen.width / Screen.height;
		if (screenRatio < 1.5f) {
			m_uiCamera.orthographicSize = 15.0f / screenRatio;
		}else{
			m_uiCamera.orthographicSize = 10.0f;
		}

		m_rootCanvasGo = new GameObject ("UGUIRootCanvas");
		m_rootCanvasGo.layer = LayerMask.NameToLayer ("UI");		
		Canvas canvas = m_rootCanvasGo.AddComponent<Canvas> ();
		canvas.renderMode = RenderMode.ScreenSpaceCamera;
		canvas.worldCamera = m_uiCamera;
		canvas.pixelPerfect = true;
		canvas.planeDistance = 0;

		CanvasScaler scaler = m_rootCanvasGo.AddComponent<CanvasScaler> ();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2 (960, 640);
		scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;

		m_rootCanvasGo.AddComponent<GraphicRaycaster> ();
	}

    void Start()
    {		
		StartCoroutine (Init());
    }

	void Update()
	{
		float progress = m_www != null ? m_www.progress : 1f;
		int downloadedKBSize = m_downloadKBSize + (int)(m_downloadingKBSize * progress);
		int totalProgress = m_totalProgress + (m_isDownloading && m_downloadKBSizeMax > 0 ? 88 * downloadedKBSize / m_downloadKBSizeMax : 0);
		if (m_txtTotalDetailProgress != null)
		{
			m_txtTotalDetailProgress.text = string.Format("下載進度：{0}KB/{1}KB  ({2}/{3})", downloadedKBSize, m_downloadKBSizeMax, m_downloadFiles, m_downloadFilesMax);
		}
		if (m_txtTotalProgress != null)
		{
			m_txtTotalProgress.text = totalProgress + "%";
		}
		if (m_imgProgress != null)
		{
			m_imgProgress.fillAmount = progress;
		}
		if (m_txtProgress != null)
		{
			m_txtProgress.text = (int)(progress * 100f) + "%";
		}
		if (m_txtMsg != null)
		{
			m_txtMsg.text = m_msg;
		}
		if (m_imgCircle != null && m_downloadKBSize + m_downloadingKBSize > 0)
		{
			m_imgCircle.rectTransform.Rotate(0f, 0f, -360f * Time.deltaTime, Space.Self);
		}
	}

	IEnumerator Init()
	{
		WWW www = BeginLoadResource ("Atlas/UpdateWorkerBg.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1001,www.error);
		}
		AssetBundle bgAtlas = www.assetBundle;

		www = BeginLoadResource ("UI/Update/PanelUpdateBg.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1001,www.error);
		}
		UnityEngine.Object galleryBg = www.assetBundle != null ? www.assetBundle.Load("PanelUpdateBg") : null;
		if(galleryBg != null)
		{
			var go = Instantiate(galleryBg) as GameObject;
			if(go != null)
			{
				go.transform.SetParent(m_rootCanvasGo.transform,false);
			}
			else
			{
				SendLogServer(1001,"PanelUpdateBg 实例化失败");
			}
		}
		yield return 0;

		//开始读取配置
		m_www = BeginLoadFromApp (InfoDir + "GameDefine.txt");
		yield return m_www;
		while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
		{
			yield return null;
		}

		Dictionary<string, string> gameDefineDic = ReadSimpleConfig ();
		if(gameDefineDic == null)
		{
			SendLogServer(1002,m_wwwError);
		}
		Global.Dic["UpdateUrl"] = TryGetValue(gameDefineDic,"UpdateUrl");
		Global.appVersion = TryGetValue(gameDefineDic,"Version");
        Global.Dic["LocalBigVersion"] = TryGetValue(gameDefineDic, "BigVersion");
		Global.gameDefineServerlistUrl = TryGetValue(gameDefineDic,"ServerlistUrl");
		Global.Dic["GameDefineIdentifer"] = TryGetValue(gameDefineDic,"Identifer");
		Global.Dic["GameDefineSDKName"] = TryGetValue(gameDefineDic,"SDKName");
		Global.Dic["GameDefineLang"] = TryGetValue(gameDefineDic,"Lang");
		Global.Dic["GameDefineIsSmallPkg"] = TryGetValue(gameDefineDic,"IsSmallPkg");
		Global.Dic["LocalSmallVersion"] = TryGetValue(gameDefineDic,"SmallVersion");
		LogDebug("更新地址:"+Global.Dic["UpdateUrl"]);
		LogDebug("包内版本号:"+Global.appVersion);
		LogDebug("包内大包版本号:"+Global.Dic["LocalBigVersion"]);
		LogDebug("服务器列表地址:"+Global.gameDefineServerlistUrl);
		LogDebug("版本内小版本表地址:"+Global.Dic["LocalSmallVersion"]);

        //开始加载信息文件
        if (SdExists(InfoDir + "AppVersion.txt")){
			//SD卡有信息
			m_www = BeginLoadFromSd(InfoDir + "AppVersion.txt");
			yield return m_www;
			while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
			{
				yield return null;
			}
			
			Dictionary<string,string> curAppVersionDic = ReadSimpleConfig();
			if(curAppVersionDic == null || curAppVersionDic.Count == 0)
			{
				SendLogServer(1003,m_wwwError);
				yield break;
			}
			string appVersion = TryGetValue(curAppVersionDic, "Version");
			Global.Dic["SdAppVersion"] = appVersion;
			LogDebug("资源版本版本号:"+appVersion);
			if((string.IsNullOrEmpty(appVersion) || appVersion != Global.appVersion) && (Global.Dic["GameDefineIsSmallPkg"].ToString() == "0"))
			{
				//跟包内版本不一致，直接清除
				SdClear();
			}
		}
		else{
			//SD卡没信息
			LogDebug("资源版本版本号:首次打开");
			SdClear();
		}

		//计算出当前版本
        if (SdExists(InfoDir + "CurrentVersion.txt"))
        {
            m_www = BeginLoadFromSd(InfoDir + "CurrentVersion.txt");
            yield return m_www;
			while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
			{
				yield return null;
			}

			Dictionary<string,string> curDic = ReadSimpleConfig();
			if(curDic == null || curDic.Count == 0)
			{
				SendLogServer(1004,m_wwwError);
				yield break;
			}
            Global.currentVersion = TryGetValue(curDic, "Version");

			LogDebug("当前版本号:"+Global.currentVersion);
		}
		else{
			Global.currentVersion = Global.appVersion;
			LogDebug("当前版本号:首次打开,"+Global.currentVersion);
		}

		if (SdExists(InfoDir + "CurrentSmallVersion.txt"))
		{
			m_www = BeginLoadFromSd(InfoDir + "CurrentSmallVersion.txt");
			yield return m_www;
			while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
			{
				yield return null;
			}
			
			Dictionary<string,string> curDic = ReadSimpleConfig();
			if(curDic == null || curDic.Count == 0)
			{
				SendLogServer(1004,m_wwwError);
				yield break;
			}
			Global.Dic["currentSmallVersion"] = TryGetValue(curDic, "SmallVersion");

			LogDebug("当前小版本号:"+Global.Dic["currentSmallVersion"]);
		}
		else{
			Global.Dic["currentSmallVersion"] = "0";
			LogDebug("当前小版本号:首次打开,"+Global.Dic["currentSmallVersion"]);
		}

		//应用包-》SD默认文件列表
		Dictionary<string, string> outFileListDic = new Dictionary<string, string>();//内建文件列表
		if(SdExists(InfoDir + "FileList.txt"))
		{
			m_www = BeginLoadFromSd(InfoDir + "FileList.txt");
		}
		else{
			m_www = BeginLoadFromApp(InfoDir + "FileList.txt");
		}
		yield return m_www;
		while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
		{
			yield return null;
		}
		Global.Dic["LocalVersionDic"] = ReadSimpleConfig(outFileListDic);
		Global.Dic["OutsideDic"] = outFileListDic;
		if(Global.Dic["LocalVersionDic"] == null)
		{
			SendLogServer(1005,m_wwwError);
		}
		//应用包-》SD默认大小列表
		if(SdExists(InfoDir + "FileSize.txt"))
		{
			m_www = BeginLoadFromSd(InfoDir + "FileSize.txt");
		}
		else{
			m_www = BeginLoadFromApp(InfoDir + "FileSize.txt");
		}
		yield return m_www;
		while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
		{
			yield return null;
		}
		Global.Dic["LocalFileSizeDic"] = ReadSimpleConfig();
		if(Global.Dic["LocalFileSizeDic"] == null)
		{
			SendLogServer(1006,m_wwwError);
		}

		www = BeginLoadResource ("Atlas/UpdateWorker.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1007,www.error);
		}
		AssetBundle uiAtlas = www.assetBundle;

		www = BeginLoadResource ("AtlasAlpha/UpdateWorker_a.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1007,www.error);
		}
		Texture2D alphaTex = www.assetBundle != null ? www.assetBundle.mainAsset as Texture2D : null;

		www = BeginLoadResource ("Shader/SpriteETC.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1007,www.error);
		}
		Shader etcShader = www.assetBundle != null ? www.assetBundle.mainAsset as Shader : null;

		www = BeginLoadResource ("Font/Normal.assetbundle", true);
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1007,www.error);
		}
		AssetBundle fontBundle = www.assetBundle;

		www = BeginLoadResource ("UI/Update/PanelUpdate.assetbundle");
		m_uiResList.Add (www);
		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			SendLogServer(1007,www.error);
		}
		//检查更新UI
		UnityEngine.Object galleryTemplate = www.assetBundle != null ? www.assetBundle.Load("PanelUpdate") : null;
        if (galleryTemplate != null)
        {
            var go = Instantiate(galleryTemplate) as GameObject;
            if (go != null)
            {
				Transform transSelf = go.transform;
				try{
					DealImageEtc(go,etcShader,alphaTex);
					transSelf.SetParent(m_rootCanvasGo.transform, false);

					m_imgUpdateTip = transSelf.Find("imgUpdateTip").GetComponent<Image>();
					m_imgProgress = transSelf.Find("imgPgBar/imgProgress").GetComponent<Image>();
					m_imgCircle = transSelf.Find("imgCircle").GetComponent<Image>();
					m_txtProgress = transSelf.Find("imgPgBar/txtProgress").GetComponent<Text>();
					m_txtMsg = transSelf.Find("txtMsg").GetComponent<Text>();
					m_txtTotalProgress = transSelf.Find("txtTotalProgress").GetComponent<Text>();
					m_txtTotalDetailProgress = transSelf.Find("txtTotalDetailProgress").GetComponent<Text>();
					m_txtVersion = transSelf.Find("txtVersion").GetComponent<Text>();
					m_panelTip = transSelf.Find("PanelTip").gameObject;
				}
				catch(Exception ex)
				{
					SendLogServer(1007,ex.Message);
				}

				m_btnStopDownload = transSelf.Find("btnStopDownload").GetComponent<Button>();
				if(m_btnStopDownload != null)
				{
					m_btnStopDownload.gameObject.SetActive(false);
					m_btnStopDownload.onClick.AddListener(()=>{
						m_btnStopDownload.gameObject.SetActive(false);
						m_stopDownload = true;

						LogUser("用戶終止下載");
						if (m_www != null) {
							m_www.Dispose();
							m_www = null;
						}
					});
				}
            }
            else
            {
				SendLogServer(1007,"PanelUpdate 实例化失败");
            }
        }
        else
        {
			SendLogServer(1007,"PanelUpdate 为空");
        }
		
		if(m_txtVersion)
		{
			m_txtVersion.text = "當前版本："+Global.currentVersion;
		}
		//加载完后释放bundle
		for(int i=0; i<m_uiResList.Count; i++)
		{
			if (m_uiResList[i].assetBundle != null)
			{
				m_uiResList[i].assetBundle.Unload(false);
			}
			m_uiResList[i].Dispose();
		}
		m_uiResList.Clear();
		
		if (Input.touchCount >= 5 || (Input.GetKey(KeyCode.A) && Input.GetKey(KeyCode.D) && Input.GetKey(KeyCode.G)))
		{
			//测试包-》进入调试模式
			m_debuging = true;
		}
		else
		{
			StartCoroutine(BeginCheckServerVersion());
		}
	}

	IEnumerator BeginCheckServerVersion()
	{
		string updateUrl =  Global.Dic["UpdateUrl"].ToString();
		if(m_debugSkipUpdate || string.IsNullOrEmpty(updateUrl))
		{
			Global.Dic["ServerVersion"] = Global.currentVersion;
            Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
			Global.Dic["ServerSmallVersion"] = "0";
			Global.Dic["ServerVersionPatch"] = string.Empty;
			Global.Dic["UpdateMode"] = string.Empty;
		}
		else{
			LogUser("檢查版本更新...");
			Dictionary<string,string> serverDic = null;
			IEnumerator versionLoader = BeginSafeDownload(updateUrl+"Version.txt?id="+GetTimeStamp(),ReadSimpleConfig,APM_CONFIG);
			while (serverDic == null)
			{
				versionLoader.MoveNext();
				serverDic = versionLoader.Current as Dictionary<string, string>;
				yield return null;
			}
            Global.Dic["ServerVersion"] = (m_useDebugUpdateVersion) ? TryGetValue(serverDic, "PrepareVersion") : TryGetValue(serverDic, "Version");
            Global.Dic["ServerBigVersion"] = (m_useDebugUpdateVersion) ? TryGetValue(serverDic, "PrepareBigVersion") : TryGetValue(serverDic, "BigVersion");
            Global.Dic["ServerSmallVersion"] = (m_useDebugUpdateVersion) ? TryGetValue(serverDic, "PrepareSmallVersion") : TryGetValue(serverDic, "SmallVersion");
            Global.Dic["ServerVersionPatch"] = (m_useDebugUpdateVersion) ? TryGetValue(serverDic, "PreparePatchVersion") : TryGetValue(serverDic, "PatchVersion");
            Global.Dic["UpdateMode"] = TryGetValue(serverDic, "UpdateMode");
            Global.Dic["googleEnAddress"] = serverDic.ContainsKey("googleEnAddress") ? serverDic["googleEnAddress"] : null;
            Global.Dic["iOSUpdateAddress"] = serverDic.ContainsKey("iOSUpdateAddress") ? serverDic["iOSUpdateAddress"] : null;
			m_isUsingHttps = !string.IsNullOrEmpty(TryGetValue(serverDic, "UsingHttpsRes")) && TryGetValue(serverDic, "UsingHttpsRes") == "1";
		}
		LogDebug("最新版本号："+Global.Dic["ServerVersion"]);
		LogDebug("最新大包版本号："+Global.Dic["ServerBigVersion"]);
		LogDebug("大包资源号："+Global.Dic["ServerVersionPatch"]);
        //在线审核配置文件(VersionCheckList.txt)
        Dictionary<string,string> versionCheckServerlistDic = new Dictionary<string, string>();
		Dictionary<string,string> versionCheckDic = null;
        IEnumerator checkListLoader = BeginSafeDownload(updateUrl + "VersionCheckList.txt?id=" + GetTimeStamp(), ReadSimpleConfig, APM_CHECKLIST, null, versionCheckServerlistDic);
		while (versionCheckDic == null)
		{
			checkListLoader.MoveNext();
			versionCheckDic = checkListLoader.Current as Dictionary<string, string>;
			yield return null;
		}

		Global.Dic["VersionCheckDic"] = versionCheckDic;
        Global.Dic["VersionCheckServerlistDic"] = versionCheckServerlistDic;
		Global.Dic["UsingHttpsRes"] = m_isUsingHttps ? "1" : "0";
        if (!m_useDebugUpdateVersion && !m_debugSkipUpdate)
        {
            if (versionCheckDic.ContainsKey(Global.appVersion) && !string.IsNullOrEmpty(versionCheckDic[Global.appVersion]))
            {
                Global.Dic["ServerVersion"] = versionCheckDic[Global.appVersion];
                Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
                Global.Dic["ServerSmallVersion"] = "0";
                LogDebug("VersionCheckList匹配：包内" + Global.appVersion + "-->" + versionCheckDic[Global.appVersion]);
            }
            else if (string.IsNullOrEmpty(Global.Dic["ServerVersion"].ToString()) || new Version(Global.appVersion) > new Version(Global.Dic["ServerVersion"].ToString()))
            {
                //包内版本号大于最新版本时直接用当前版本号
                Global.Dic["ServerVersion"] = Global.currentVersion; 
                Global.Dic["ServerBigVersion"] = Global.Dic["LocalBigVersion"];
                Global.Dic["ServerSmallVersion"] = "0";
                LogDebug("包内版本号大于最新版本号：ServerVersion改为" + Global.currentVersion);
            }
        }

		if(NeedUpdate())
		{
			//开始比较文件列表
			Dictionary<string, string> localVersionDic = Global.Dic["LocalVersionDic"] as Dictionary<string, string>;
			Dictionary<string, string> outsideDic = Global.Dic["OutsideDic"] as Dictionary<string, string>;
			string serverVersion = Global.Dic["ServerVersion"].ToString();
			Dictionary<string, string> serverVerInOutDic = new Dictionary<string, string> ();//服务器配置记录外置资源版本
			Dictionary<string,string> serverVersionDic = null;
			IEnumerator fileListLoader = BeginSafeDownload (
				updateUrl + serverVersion + "/" + InfoDir + "FileList.txt?id=" + GetTimeStamp (), ReadSimpleConfig, 1010, null, serverVerInOutDic);
			while (serverVersionDic == null)
			{
				fileListLoader.MoveNext();
				serverVersionDic = fileListLoader.Current as Dictionary<string, string>;
				yield return null;
			}
			foreach (var pair in outsideDic) {
				if (!serverVerInOutDic.ContainsKey (pair.Key)) {
					//本地有外置资源 此次更新服务器没有配置
					if(SdExists(ResDir + pair.Key))
					{
						//SD资源内存在
						localVersionDic[pair.Key] = CRC32String(File.ReadAllBytes(SdRootPath+ResDir + pair.Key));
					}
					else{
						//SD资源内已经不存在了
						localVersionDic.Remove(pair.Key);
						continue;
					}
				}
			}
			Global.Dic["ServerVersionDic"] = serverVersionDic;
			Global.Dic["OutsideDic"] = serverVerInOutDic;

			//开始检查静态文件大小文件
			Dictionary<string,string> serverFileSizeDic = null;
			IEnumerator fileSizeLoader = BeginSafeDownload(updateUrl + serverVersion+ "/" + InfoDir + "FileSize.txt?id=" + GetTimeStamp(), ReadSimpleConfig,1011);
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
			Global.Dic["ServerVersionDic"] = new Dictionary<string, string>(Global.Dic["LocalVersionDic"] as Dictionary<string, string>);
			Global.Dic["ServerFileSizeDic"] = new Dictionary<string, string>(Global.Dic["LocalFileSizeDic"] as Dictionary<string, string>);
		}

		if (Application.platform == RuntimePlatform.Android)
			FnSdkCheckUpdate();
		else
			PcCheckUpdate();
	}

    public static void SendLogServer(int code, string msg = "", params object[] args)
    {
        if (args.Length > 0)
        {
            msg = string.Format(msg, args);
        }
        Debug.LogError(string.Format("APM Log[{0}]: {1}", code, msg));

        if (string.IsNullOrEmpty(APM_URL))
        {
            return;
        }
        new Thread(PostApm).Start(GetPostApmData(code, msg));
    }

    public static void SendLogServerUnique(int code, string msg = "", params object[] args)
    {
        if (args.Length > 0)
        {
            msg = string.Format(msg, args);
        }
        Debug.LogError(string.Format("APM Log[{0}]: {1}", code, msg));

        if (string.IsNullOrEmpty(APM_URL))
        {
            return;
        }
        //去重操作
        if (m_apmCodeDic.ContainsKey(code))
        {
            return;
        }
        m_apmCodeDic.Add(code, true);

        new Thread(PostApm).Start(GetPostApmData(code, msg));
    }

    private static string GetPostApmData(int code, string msg)
    {
        var sb = new StringBuilder();
        sb.Append("&server_id=0");
        sb.Append("&uid=0");
        sb.Append("&log_time=");
        sb.Append((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
        sb.Append("&code=");
        sb.Append(code);
        sb.Append("&code_msg=");
        sb.Append(Uri.EscapeDataString(msg));
        sb.Append("&did=");
        sb.Append(SystemInfo.deviceUniqueIdentifier);
        sb.Append("&device=");
        sb.Append(PLATFORM);
        sb.Append("&device_name=");
        sb.Append(SystemInfo.deviceModel);
        sb.Append("&game_version=");
        sb.Append(Global.currentVersion);
        sb.Append("&os=");
        sb.Append(SystemInfo.operatingSystem);
        sb.Append("&os_version=");
        sb.Append("&Mno=");
        sb.Append("&Nm=");
        sb.Append(Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork ? "Wifi" : "Data");
        return sb.ToString();
    }

    private static void PostApm(object data)
    {
        try
        {
            HttpRequest(data.ToString());
        }
        catch (WebException ex)
        {
            // DNS重解析

            print( "尝试DNS重连! 状态值: " + ex.Status );
            if ( ex.Status.ToString().Equals( "NameResolutionFailure" ) )
            {
                string ip = DnsRetryGet( "apm.example" );

                try
                {
                    if (!ip.Equals("0")) {
                        //得到反代IP 重新发送
                        print( "获取到DNS重连IP: " + ip );
                        HttpRequest(data.ToString() , new WebProxy(ip, 80));
                    }

                    HttpRequest(GetPostApmData(APM_DNS_EXCEPTION, string.Format("ip:{0} status:{1} msg:{2}", ip, ex.Status, ex.Message) ));
                }
                catch (WebException)
                {
                }
                
            }
        }
    }

    private static void HttpRequest(string content, WebProxy proxy = null)
    {
        var http = (HttpWebRequest)WebRequest.Create(APM_URL);
        http.Method = "POST";
        http.Timeout = 3000;
        if (proxy != null) http.Proxy = proxy;
        http.ContentType = "application/x-www-form-urlencoded";
        http.ServicePoint.Expect100Continue = false;
        var bytes = Encoding.UTF8.GetBytes(content);
        http.ContentLength = bytes.Length;
        using (var stream = http.GetRequestStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        var res = http.GetResponse();
        res.Close();
    }

    //dnspod解析
    private static string DnsRetryGet( string domain)
    {
        string ip;
        string url = "http://119.29.29.29/d?dn=";
        Regex validate = new Regex(@"((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)");

        try
        {
            url = domain.Length > 1 ? url + domain : "";
            HttpWebRequest httpwr = (HttpWebRequest)HttpWebRequest.Create(url);
            httpwr.Method = "GET";
            httpwr.Timeout = 5000;
            using (WebResponse webre = httpwr.GetResponse())
            using (StreamReader sr = new StreamReader(webre.GetResponseStream(), Encoding.UTF8))
            {
                string result = sr.ReadToEnd();
                string[] ips = result.Split(';');
                ip = validate.IsMatch(ips[0]) ? ips[0] : "0";
            }
        }
        catch
        {
            return "0";        
        }
        return ip;
    }

	private static Dictionary<int, bool> m_apmCodeDic = new Dictionary<int, bool>();

	public static string AppRootPathWww {
		get {
			return GetStreamingAssetsPath();
		}
	}

	public static string AppRootPath {
		get {
			return Application.dataPath + "/StreamingAssets/";
		}
	}
	
	public static string SdRootPath
	{
		get {
			return Application.persistentDataPath+"/";
		}
	}

    public static string SdRootPathWww
    {
        get
        {
            return "file:///" + Application.persistentDataPath + "/";
        }
    }

    private static void DealImageEtc(GameObject go,Shader etcShader,Texture2D alphaTex)
    {
        var trans = go.transform;
        var imgs = trans.GetComponentsInChildren<Image>(true);
        foreach (var img in imgs)
        {
            if (!img.sprite|| !img.sprite.texture)
            {
                continue;
            }
            var names = img.sprite.texture.name.Split('_');
            if (names.Length < 2)
            {
                continue;
            }
            string shaderName = img.materialForRendering.shader.name;
            if (shaderName == "UI/Default" || shaderName == "UI/SpriteETC")
            {
                Material mat = new Material(etcShader);
                mat.SetTexture("_AlphaTex", alphaTex);
                img.material = mat;
            }
        }
    }

	private void DestorySelf()
	{
		if (m_eventSystemGo != null)
		{
			Destroy(m_eventSystemGo);
		}
		if (m_uiCamera.gameObject != null)
		{
			Destroy(m_uiCamera.gameObject, 1f);
		}
		if (m_rootCanvasGo != null)
		{
			Destroy(m_rootCanvasGo, 1f);
		}
		Destroy(gameObject, 1f);
	}

	public static string GetStreamingAssetsPath()
	{
		string ret = "";
		
		#if UNITY_EDITOR_WIN
		ret =  "file://"+Application.dataPath+"/StreamingAssets/";
		#elif UNITY_EDITOR_OSX 
		ret =  "file://"+Application.dataPath+"/StreamingAssets/";
		#elif UNITY_ANDROID
		ret =  "jar:file://" + Application.dataPath + "!/assets/";
		#elif UNITY_IPHONE
		ret =  "file://"+ Application.dataPath + "/Raw/";
		#endif

		return ret;
	}
	
	public static  string DownloadDir
	{
		get {
			return "TempDownload/";
		}
	}

	public static  string ResDir
	{
		get {
			return "Resources/";
		}
	}

	public static  string InfoDir
	{
		get {
			return "VersionInfo/";
		}
	}
	
	#region prepare
	private static long GetTimeStamp()
	{
		return DateTime.Now.Ticks/TimeSpan.TicksPerSecond;
	}
	
	private string patch_dir = "patch";
	private bool m_isUsingHttps = true;
	Dictionary<string, bool> m_failUrlDic = new Dictionary<string, bool>();

    private string m_password = "";
    private string m_passwordCRC = "";
    List<WWW> m_uiResList = new List<WWW>();
	#endregion

	#region helper

	public int ToInt(byte[] bytes)
	{
		return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
	}

	string m_fileName = "";
	byte[] cache = new byte[DOWNLOAD_HEADER_SIZE];
	byte type = 1;
	byte[] fileNameCache= new byte[100];
	public bool ReceiveData(byte[] data, int dataLength)
	{
		int cnt = 0;
		while (cnt < dataLength) {
			LogDebug("process 1cnt:" + cnt + "dataLength:" + dataLength);
			if (m_length == 0 && dataLength - cnt >= DOWNLOAD_HEADER_SIZE - m_cacheCnt) {	
				int r = DOWNLOAD_HEADER_SIZE - m_cacheCnt;
				Array.Copy (data, cnt, cache, m_cacheCnt, r);
				m_length = ToInt (cache);
				m_cacheCnt = 0;
				cnt += r;
				m_result = new MemoryStream ();
				LogDebug ("process header size:" + m_length);
				continue;
			} else if (m_length == 0 && dataLength - cnt < DOWNLOAD_HEADER_SIZE) {
				Array.Copy (data, cnt, cache, m_cacheCnt, dataLength - cnt);
				m_cacheCnt += dataLength - cnt;
				cnt = dataLength;
				LogDebug ("not match process header size:" + cnt);
				continue;
			} else {
				int r = dataLength - cnt < m_length ? dataLength - cnt : m_length;
				m_result.Write (data, cnt, r);
				cnt += r;
				m_length -= r;
				LogDebug ("remain file size:" + m_length);
			}

			if (m_length == 0) {
				var bytes = m_result.ToArray ();
				ParseProto (bytes);
			}				
		}
		downloaded += dataLength;
		return true;
	}

	void ParseProto(byte[] proto)
	{
        try
        {
            var length = proto[0];
            m_fileName = Encoding.UTF8.GetString(proto, 1, length);
            using (var fs = File.Create(GetDownloadFilePath()))
            {
                var index = 1 + length;
                fs.Write(proto, index, proto.Length - index);
            }
        }
        catch (Exception ex)
        {
            SendLogServerUnique(1014, ex.Message);//先不区分组，包含已经加入的异常经常
        }
	}

	string GetDownloadFilePath()
	{
		string download_path = SdRootPath +DownloadDir;
		int index = m_fileName.IndexOf ("/");
		if (index != -1) {
			string dir = Path.GetDirectoryName (m_fileName);
			string dirPath = download_path + dir;
			if (!Directory.Exists(dirPath)) {
				Directory.CreateDirectory (dirPath);
			}
		}

		return download_path + m_fileName;
	}

	int m_length = 0;
	MemoryStream m_result;

	int downloaded = 0;
	private int m_cacheCnt = 0;
	private int m_cnt = 0;

    #endregion
}
