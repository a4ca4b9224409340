// Stand-in for the Unity engine's WWW, AssetBundle and TextAsset. WWW loads off the main thread:
// http and https through .NET's own HTTP stack (so HTTP_PROXY and NO_PROXY apply), file://, and
// jar:file://<zip>!/assets/<path> from the zip, as the Android player reads its APK. An AssetBundle is
// the stand-in's own plain text form: a line for each GameObject, "Prefab/child/... [Component ...] [inactive]";
// an empty file is a blank placeholder bundle (atlas, texture, shader, font).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IDisposable
	{
		static readonly HttpClient http = new HttpClient();
		public readonly string url;
		volatile bool done;
		byte[] data;
		string loadError;
		AssetBundle bundle;

		public WWW(string url)
		{
			this.url = url;
			Task.Run(() => Load());
		}

		public bool isDone
		{
			get { return done; }
		}

		public float progress
		{
			get { return done ? 1f : 0f; }
		}

		public string error
		{
			get { return done ? loadError : null; }
		}

		public byte[] bytes
		{
			get { return data ?? new byte[0]; }
		}

		public string text
		{
			get { return Encoding.UTF8.GetString(bytes); }
		}

		// For a URL whose path ends in .assetbundle and that loaded: the same bundle each time.
		public AssetBundle assetBundle
		{
			get
			{
				if (bundle == null && done && data != null && url.Split('?')[0].EndsWith(".assetbundle"))
				{
					bundle = new AssetBundle(text);
				}
				return bundle;
			}
		}

		public void Dispose()
		{
		}

		void Load()
		{
			try
			{
				data = Fetch();
			}
			catch (Exception ex)
			{
				loadError = ex.GetBaseException().Message;
			}
			done = true;
		}

		byte[] Fetch()
		{
			if (url.StartsWith("jar:file://"))
			{
				int bang = url.IndexOf("!/");
				using (ZipArchive zip = ZipFile.OpenRead(url.Substring(11, bang - 11)))
				{
					ZipArchiveEntry entry = zip.GetEntry(url.Substring(bang + 2));
					if (entry == null)
					{
						throw new FileNotFoundException("not in the package: " + url);
					}
					using (Stream stream = entry.Open())
					{
						var copy = new MemoryStream();
						stream.CopyTo(copy);
						return copy.ToArray();
					}
				}
			}
			if (url.StartsWith("file://"))
			{
				return File.ReadAllBytes(url.Substring(7));
			}
			using (HttpResponseMessage response = http.GetAsync(url).Result)
			{
				if (!response.IsSuccessStatusCode)
				{
					throw new Exception((int)response.StatusCode + " " + response.ReasonPhrase);
				}
				return response.Content.ReadAsByteArrayAsync().Result;
			}
		}
	}

	public class AssetBundle : Object
	{
		readonly string[] lines;

		internal AssetBundle(string text)
		{
			lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public Object mainAsset
		{
			get { return null; }
		}

		// The prefab whose first path segment is name, or null.
		public Object Load(string name)
		{
			GameObject prefab = null;
			foreach (string line in lines)
			{
				string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				string[] path = words[0].Split('/');
				if (path[0] != name || (prefab == null) != (path.Length == 1))
				{
					continue;
				}
				var go = new GameObject(path.Last(), false);
				if (prefab == null)
				{
					prefab = go;
				}
				else
				{
					go.transform.SetParent(prefab.transform.Find(string.Join("/", path.Skip(1).Take(path.Length - 2))) ?? prefab.transform, false);
				}
				foreach (string word in words.Skip(1))
				{
					if (word == "inactive")
					{
						go.SetActive(false);
					}
					else
					{
						go.AddComponent(Type.GetType("UnityEngine.UI." + word) ?? Type.GetType("UnityEngine.EventSystems." + word) ?? Type.GetType("UnityEngine." + word, true));
					}
				}
			}
			return prefab;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
		}
	}

	public class TextAsset : Object
	{
		public string text;
		public byte[] bytes;
	}
}
