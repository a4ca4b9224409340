/*
 * Handles the launcher's downloads and its files in persistent storage. Requests go to the update
 * server, the app package or the persistent-data folder. A retrying coroutine checks each result's
 * CRC-32 and asks the player whether to keep retrying. Every request is parked in the shared m_www
 * field, and ReadBytes or ReadSimpleConfig reads it and disposes it. A reader must therefore run
 * after each request finishes and before the next request starts. The log helpers also copy
 * user-facing text into m_msg for the progress screen.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

partial class UpdateWorker : MonoBehaviour
{
	#region Download
	/// <summary>
	/// Returns false without doing anything when the panel was never found. Each child is looked up
	/// by path and skipped if it is missing. Empty ok or cancel strings keep the labels already on
	/// the buttons.
	/// </summary>
	private bool ShowTipPanel(string content,UnityAction okCallback , UnityAction cancelCallback,bool showCancel = false,string ok="",string cancel="")
	{
		if (m_panelTip == null)
		{
			return false;
		}
		m_panelTip.SetActive(true);

		Transform trans = m_panelTip.transform;

		Transform contentTrans = trans.Find("background/Scroll/Text");
		
		if (contentTrans != null)
		{
			Text uiContent = contentTrans.GetComponent<Text>();
			if (uiContent != null)
			{
				uiContent.text = content;
			}
		}

		//确定
		Transform okTrans = trans.Find("background/btnOk");
		
		if (okTrans != null)
		{
			Button okBtn = okTrans.GetComponent<Button>();
			if (okBtn != null)
			{
				// One panel serves every prompt, so old handlers are dropped first. Otherwise a
				// click on a later prompt would also run the callbacks of an earlier one.
				okBtn.onClick.RemoveAllListeners();
				if (okCallback != null)
				{
					okBtn.onClick.AddListener(okCallback);
				}
				if (!string.IsNullOrEmpty(ok))
				{
					okTrans.Find("Text").GetComponent<Text>().text = ok;
				}
			}
		}
		
		Transform cancelTrans = trans.Find("background/btnCancel");
		
		if (cancelTrans != null)
		{
			Button cancelBtn = cancelTrans.GetComponent<Button>();
			if (cancelBtn != null)
			{
				cancelBtn.onClick.RemoveAllListeners();
				if (cancelCallback != null)
				{
					cancelBtn.onClick.AddListener(cancelCallback);
				}
				if (!string.IsNullOrEmpty(cancel))
				{
					cancelTrans.Find("Text").GetComponent<Text>().text = cancel;
				}

				cancelBtn.gameObject.SetActive(showCancel);
			}
		}
		return true;
	}

	private WWW BeginDownload(string url)
	{		
		if (m_isUsingHttps)
		{
			url = url.Replace ("http://", "https://");
		} 
		else
		{
			m_isUsingHttps = false;
		}
		LogDebug ("开始下载：" + url);
		return new WWW(url);
	}
	
	private const int APM_CONFIG = 1008;
	private const int APM_CHECKLIST = 1009;
	private const int APM_DOWNLOAD_FAIL = 1019;

	/// <summary>
	/// Callers pump this coroutine by hand: they call MoveNext once per frame and stop when Current
	/// casts to the type readFunc returns. In-between yields are a WWW, null or 0, which those
	/// casts turn into null. A try fails when readFunc returns null, or when crc is given and the
	/// hash differs. After three failed tries the player chooses between retrying and quitting.
	/// </summary>
	private IEnumerator BeginSafeDownload(string url, Func<Dictionary<string,string>,object> readFunc, int errorCode = 0, string crc = null, Dictionary<string,string> thirdFieldDic = null)
	{
		LogDebug ("开始安全下载：" + url);
		object fileData = null;
		string errorText = "";
		for (int i = 0; i < 3; i++) {

			string tryUrl = url;
			// Only the first attempt can use HTTPS. Reaching the else branch clears the shared
			// flag, so after any retry every later download stays on plain HTTP, including the
			// BeginDownload calls.
			if (m_isUsingHttps && i == 0)
			{
				tryUrl = url.Replace ("http://", "https://");
			}
			else
			{
				m_isUsingHttps = false;
			}
			m_www = new WWW(tryUrl);
			yield return m_www;
			while (!m_www.isDone && string.IsNullOrEmpty(m_www.error))
			{
				yield return null;
			}

			// readFunc reads m_www, disposes it and sets it to null. A null result is treated as a
			// failed download, and that includes an empty config file.
			fileData = readFunc (thirdFieldDic);
			if (fileData != null) {
				// The listed CRC must match CRC32String's format exactly: uppercase hex without
				// leading zeros. A checksum of 0x0000ABCD must therefore appear as ABCD.
				if (crc != null && fileData is byte[]) {
					string downCRC = CRC32String (fileData as byte[]);
					if(crc != downCRC)
					{
						LogDebug (string.Format("校验失败{0} SerCRC:{1} fileCRC:{2} {3}", i + 1,crc, downCRC, url));
						if(errorCode != 0)
						{
							string newError = string.Format("校验失败{0} SerCRC:{1} fileCRC:{2} {3}", i + 1,crc, downCRC, url);
							// Removing an identical earlier message before appending keeps each
							// distinct error only once, at the end of the text that gets reported.
							errorText = errorText.Replace(newError, "");
							errorText += newError;
						}
						//校验失败
					}
					else
					{
						break;		
					}
				} else {
					break;
				}
			}
			else
			{
				LogDebug ("下载失败" + (i + 1) + " " + url);
				
				// Resolving the host records which addresses the device received, which separates
				// DNS trouble from server trouble. If the lookup itself throws, a different
				// message is added instead.
				try{
					//提取域名
					string domain = new Uri(url).Host;
					//DNS解析
					IPAddress[] ips = Dns.GetHostAddresses(domain);
					string[] strIps = new string[ips.Length];
					for (int j = 0;j < strIps.Length;j++)
					{
						strIps[j] = ips[j].ToString();
					}
					string newError = string.Format("下载失败，url:{0}，域名{1}解析为{2}",url,domain,string.Join(";",strIps));
					errorText = errorText.Replace(newError, "");
					errorText += newError;
				}
				catch
				{
					string newError = string.Format("解析地址{0}出错:\n",url);
					errorText = errorText.Replace(newError, "");
					errorText += newError;
				}
			}

			if(i >= 2)
			{
				//下载失败
				
				m_downloadState = DownloadState.WaitChoosen;

				if(errorCode != 0)
				{
					// Each URL is reported at most once through m_failUrlDic, however often the
					// player retries it. An errorCode of 0 turns reporting off.
					if (!m_failUrlDic.ContainsKey (url)) {					
						errorText += m_wwwError;
						SendLogServer (errorCode, "文件多次下载失败 " + url + " " + errorText);
						m_failUrlDic.Add (url, true);
					}
				}
				string tip = "檔案多次下載失敗，請檢查網路連接是否穩定，是否繼續重試？";
				ShowTipPanel(tip, () => {
					//用户重试，i=-1
					m_downloadState = DownloadState.AgreeDownload;
					m_panelTip.SetActive(false);
				}, () => {
					//用户取消
					m_downloadState = DownloadState.DenyDownload;
					m_panelTip.SetActive(false);
				},false,"重試","退出");
								
				while (m_downloadState == DownloadState.WaitChoosen)
				{
					yield return 0;
				}
			
				if (m_downloadState == DownloadState.AgreeDownload)
				{
					// Setting i to -1 lets the loop's i++ restart at 0, which gives three fresh
					// attempts.
					i = -1;
				}
				else if(m_downloadState == DownloadState.DenyDownload)
				{
					SendLogServer(APM_DOWNLOAD_FAIL,string.Format("玩家下载失败选择退出,下载进度：{0}KB/{1}KB,文件名:{2})",m_downloadKBSize,m_downloadKBSizeMax,m_downloadFileName));
					Application.Quit();
				}
			}
		}		

		yield return fileData;
	}

	//---生产用的标记方法
	private WWW BeginLoadResource(string path,bool no_version = false)
	{
        // Prefers a copy under ResDir in persistent data and falls back to the app package.
        // Backslashes become slashes first so that list keys match stored paths.
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
		if(SdExists(ResDir+path))
		{
			return BeginLoadFromSd(ResDir+path);
		}
		else
		{
			return BeginLoadFromApp(path,no_version);
		}
	}

	private WWW BeginLoadFromApp(string path,bool no_version = false)
	{
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        string url = AppRootPathWww + path + (Application.isWebPlayer && !no_version ? "?v=" + GetTimeStamp() : "");
		LogDebug ("开始包内加载",url);
		return new WWW(url);
	}

	private WWW BeginLoadFromSd(string path)
	{		
        if (path.IndexOf('\\') != -1)
        {
            path = path.Replace("\\", "/");
        }
        string url = SdRootPathWww + path;
		LogDebug ("开始SD加载",url);
		return new WWW(url);
	}

	private static bool SdExists(string path)
	{
		return File.Exists(SdRootPath + path);
	}

	/// <summary>
	/// Returns the bytes of a finished request, or null when it errored or is still running. Either
	/// way m_www is disposed and cleared.
	/// </summary>
	private byte[] ReadBytes(Dictionary<string,string> tmp)
    {
		//---------protect---
		if(m_www == null)
		{
			return null;
        }
		byte[] data;
		if(!string.IsNullOrEmpty(m_www.error) || !m_www.isDone)
		{
			LogError("加载失败",m_www.url,m_www.error);
			data = null;
		}
		else{
			data = m_www.bytes;
		}
		m_www.Dispose();
		m_www = null;
		return data;
	} 
	
	/// <summary>
	/// Parses key=value lines from m_www, reading either the bundle's main TextAsset or the raw
	/// text. It splits on both CR and LF and drops empty lines. It sets m_wwwError for callers to
	/// report, and returns null on failure.
	/// </summary>
	private Dictionary<string, string> ReadSimpleConfig(Dictionary<string,string> thirdFieldDic = null)
	{
		bool debug = false;

		//---------protect---
		if(m_www == null)
		{
			return null;
		}
		string raw = "";
		m_wwwError = "";
		if(!string.IsNullOrEmpty(m_www.error) || !m_www.isDone)
		{
			LogError("加载失败",m_www.url,m_www.error);
			m_wwwError = m_www.error;

			if(m_www.assetBundle != null)
			{
				m_www.assetBundle.Unload(true);	
			}
			
			m_www.Dispose();
			m_www = null;
			return null;
		}

		if (m_www.assetBundle != null && m_www.assetBundle.mainAsset is TextAsset)
		{
			raw = (m_www.assetBundle.mainAsset as TextAsset).text;
		}
        else if (!string.IsNullOrEmpty(m_www.text))
        {
            raw = m_www.text;
        }
		else
		{
			LogError("资源内容不是文本",m_www.url);
			m_wwwError = "資源內容不是文本" + m_www.url;

			if(m_www.assetBundle != null)
			{
				m_www.assetBundle.Unload(true);	
			}			
			m_www.Dispose();
			m_www = null;
			return null;
		}
		
		if(debug)
		{
			Debug.Log(raw);
		}

		var dic = new Dictionary<string, string>();
		var array = raw.Split(new char[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
		for(int i=0; i<array.Length; i++)
		{
			// Splitting into at most 2 tokens (3 with thirdFieldDic) keeps any extra '=' in the
			// last token, so k=a=b gives the value a=b. A line without '=' yields its key with an
			// empty value.
			var tokens = array[i].Split(new char[]{'='}, thirdFieldDic != null ? 3 : 2);
			if(tokens.Length > 0)
			{
				if(thirdFieldDic != null)
				{
					//index1表示此资源来自包外
					if(tokens.Length >= 3)
					{
						// a.txt=1A2B=outside stores 1A2B in thirdFieldDic, while a.txt=1A2B=x
						// stores x. Two-field lines leave thirdFieldDic untouched.
						if(tokens[2]=="outside")
						{
							thirdFieldDic[tokens[0]]=tokens[1];
						}
						else{
							thirdFieldDic[tokens[0]]=tokens[2];
						}
					}
				}

				if (!dic.ContainsKey (tokens [0])) {
					dic.Add (tokens [0], tokens.Length > 1 ? tokens [1] : "");
				} else {
					Debug.LogWarning(string.Format("[Warning]有重复键值配置项 url:{0} key:{1}",m_www.url,tokens [0]));
					m_wwwError = string.Format("[Warning]有重複按鍵值配置項 url:{0} key:{1}",m_www.url,tokens [0]);
				}
			}
		}

		if(m_www.assetBundle != null)
		{
			m_www.assetBundle.Unload(false);
		}
		m_www.Dispose();
		m_www = null;
		
		// An empty dictionary becomes null, so BeginSafeDownload retries it as a failure.
		if(dic.Count == 0)
		{
			return null;
		}
		return dic;
	}

	private string TryGetValue(Dictionary<string,string> source,string key)
	{
		if(source.ContainsKey(key))
		{
			return source[key];
		}
		return "";
	}

	#endregion

	#region sd
	/// <summary>
	/// Write failures are reported once per error code and otherwise ignored, so the caller
	/// continues without the file.
	/// </summary>
	private void SdSaveFile(string path, byte[] buf)
	{
		try{
			SdCreateDirectory(path);
			File.WriteAllBytes(SdRootPath+path,buf);
		}
		catch(Exception ex)
		{
            SendLogServerUnique(1014, ex.Message);//先不区分组，包含已经加入的异常经常
		}
	}

	private void SdCreateDirectory(string filePath)
	{
		string path = Path.GetDirectoryName(SdRootPath+filePath);
        
		if(!string.IsNullOrEmpty(path))
		{
			if(!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}
	}

	private void SdDeleteDirectory(string path)
	{
		try{
			path = SdRootPath + path;
			if(Directory.Exists(path))
			{
				Directory.Delete(path,true);
			}
		}
		catch(Exception ex)
		{
			LogError ("删除路径失败", path, ex.ToString ());
		}
	}

	/// <summary>
	/// Deletes everything inside the folder but keeps the folder itself. The default empty path
	/// empties the whole persistent-data root. Exceptions reach the caller.
	/// </summary>
	private void SdClearDirectory(string path = "")
	{
		path = SdRootPath + path;
		if(!Directory.Exists(path))
		{
			return;
		}

		var dirs = Directory.GetDirectories(path);
		foreach(string dir in dirs)
		{
			Directory.Delete(dir,true);
		} 
		
		var files = Directory.GetFiles(path);
		foreach(string file in files)
		{
			File.Delete(file);
		} 
	}

	private void SdClear()
	{
		LogUser("App包版本變更，清除版本資訊和臨時下載目錄","");
		SdClearDirectory(InfoDir);
		SdClearDirectory(DownloadDir);

		LogUser("清除資原始目錄");
		SdClearDirectory(ResDir);
	}

	#endregion

    #region Log
    private void LogDebug(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
    }
    private void LogUser(string main, string debug = "")
    {
        Debug.Log(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n");
        if (string.IsNullOrEmpty(debug))
        {
            m_msg = main;
        }
        else
        {
            m_msg = main + "  " + debug;
        }
    }

    private void LogError(string main, string debug, string errorRaw = "")
    {
		Debug.LogError(DateTime.Now.ToString("HH:mm:ss ") + "【UpdateWorker】" + main + " " + debug + "\n"+errorRaw);
		m_msg = main + "  " + debug;
	}
	#endregion

	#region CRC32
	private static readonly uint[] CRC32_TABLE = MakeCRC32Table();
	
	private static uint[] MakeCRC32Table()
	{
		var table = new uint[256];
		for (uint i = 0; i < 256; ++i)
		{
			uint crc = i;
			for (int j = 0; j < 8; ++j )
			{
				if ((crc % 2) == 0)
					crc = crc >> 1;
				else
					crc = (crc >> 1) ^ 0xEDB88320;
			}
			table[i] = crc;
		}
		return table;
	}
	
	/// <summary>
	/// Processes one table lookup per byte, starting from all ones and inverting at the end. An
	/// empty array gives 0.
	/// </summary>
	private static uint CRC32(byte[] bytes)
	{
		uint crc = 0xffffffff;
		for (int i = 0; i < bytes.Length; ++i)
		{
			crc = CRC32_TABLE[(crc & 0xff) ^ bytes[i]] ^ (crc >> 8);
		}
		return ~crc;
	}
	
	/// <summary>
	/// Uppercase hex without padding. File lists, cached downloads and the debug password are all
	/// compared against this string.
	/// </summary>
	private static string CRC32String(byte[] bytes)
	{
		return CRC32(bytes).ToString("X");
	}
	#endregion
}
