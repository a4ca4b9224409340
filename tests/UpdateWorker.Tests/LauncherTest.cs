using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the launcher in the stand-in player with the project's own package, against the stand-in
// server on 127.0.0.1:18650 (the package's UpdateUrl), which serves a folder that each test writes.
public abstract class LauncherTest : IDisposable
{
	/// <summary>
	/// Searched once per test run; all tests share this root and the one server below.
	/// </summary>
	protected static readonly string Root = FindRoot();
	protected static readonly StandInServer Server = StartServer();
	protected readonly string Sd = NewFolder();
	protected readonly string Www = NewFolder();
	readonly StringWriter log = new StringWriter();
	readonly TextWriter screen;
	readonly TextWriter console = Console.Out;
	protected GameObject Launcher;
	// Entries under assets/ that Boot takes out of the package.
	protected string[] Removed = { };

	protected LauncherTest()
	{
		// The server and Console.Out are shared by every test; repointing them here is sound only
		// because parallel runs are turned off above.
		Server.folder = Www;
		// The server writes from pool threads. Log and Boot lock on this writer when they read or
		// clear the buffer.
		screen = TextWriter.Synchronized(log);
		Console.SetOut(screen);
	}

	public void Dispose()
	{
		Console.SetOut(console);
	}

	// No APM post leaves this machine: the launcher's APM address goes through the stand-in server.
	static StandInServer StartServer()
	{
		// Holds for the whole process, from the first test on.
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18650");
		// No folder until a test's constructor sets one.
		return new StandInServer(null, 18650);
	}

	static string FindRoot()
	{
		string dir = AppContext.BaseDirectory;
		// Walks up from the test binaries. At the file system root GetDirectoryName gives null and
		// Path.Combine throws.
		while (!File.Exists(Path.Combine(dir, "UpdateWorker.slnx")))
		{
			dir = Path.GetDirectoryName(dir);
		}
		return dir;
	}

	static string NewFolder()
	{
		// xUnit makes a new instance for each test, so each test gets its own SD and web folders.
		string dir = Path.Combine(Path.GetTempPath(), "uw-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	protected string Log
	{
		get { lock (screen) return log.ToString(); }
	}

	protected string[] ApmRecords(string part)
	{
		lock (Server.apmRecords) return Server.apmRecords.Where(r => r.Contains(part)).ToArray();
	}

	// Boots the stand-in player; gameDefine lines ("Key=Value") replace the package's own.
	protected void Boot(string gameDefine = "", params string[] keysHeld)
	{
		string package = Path.Combine(Root, "build", "UpdateWorker.apk");
		// The built package is used as is unless something must change in it.
		if (gameDefine != "" || Removed.Length > 0)
		{
			// The copy sits beside this test's SD folder, so the built package is never changed.
			string copy = Path.Combine(Sd + "-apk", "UpdateWorker.apk");
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(package, copy, true);
			using (ZipArchive zip = ZipFile.Open(copy, ZipArchiveMode.Update))
			{
				foreach (string removed in Removed)
				{
					// GetEntry gives null for a name not in the package, so a wrong name throws
					// here.
					zip.GetEntry("assets/" + removed).Delete();
				}
				ZipArchiveEntry entry = zip.GetEntry("assets/VersionInfo/GameDefine.txt");
				string text;
				using (var reader = new StreamReader(entry.Open()))
				{
					text = reader.ReadToEnd();
				}
				// Only keys already in GameDefine.txt are replaced; others are not added. An empty
				// gameDefine still runs once and touches only lines that begin with "=".
				foreach (string line in gameDefine.Split('\n'))
				{
					text = Regex.Replace(text, "^" + line.Split('=')[0] + "=.*$", line, RegexOptions.Multiline);
				}
				// The entry is recreated rather than rewritten in place, so a shorter text leaves
				// none of the old bytes behind.
				entry.Delete();
				using (var writer = new StreamWriter(zip.CreateEntry("assets/VersionInfo/GameDefine.txt").Open()))
				{
					writer.Write(text);
				}
			}
			package = copy;
		}
		// Clears the log so Until sees only this boot's output. Global.Dic is static and would
		// otherwise carry values from an earlier boot or test.
		lock (screen) log.GetStringBuilder().Clear();
		Global.Dic.Clear();
		Launcher = Player.Boot(package, Sd, keysHeld);
	}

	protected void Until(string text, double seconds = 15)
	{
		Assert.True(Player.RunUntil(() => Log.Contains(text), seconds), "never shown: " + text + "\n" + Log);
	}

	protected int Count(string text)
	{
		// The text is escaped, so it matches literally; overlapping matches count once.
		return Regex.Matches(Log, Regex.Escape(text)).Count;
	}

	// Taps each name in a frame of its own, then runs the player a moment.
	protected void Tap(params string[] names)
	{
		foreach (string name in names)
		{
			PlayerLoop.Tap(name);
		}
		Player.RunUntil(() => false, 0.3);
	}

	protected object Call(string method)
	{
		// Only non-public instance methods that take no arguments. A wrong name gives null here
		// and throws.
		return typeof(UpdateWorker).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Launcher.GetComponent<UpdateWorker>(), null);
	}

	protected FieldInfo Field(string name)
	{
		return typeof(UpdateWorker).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
	}

	protected object Value(string field)
	{
		return Field(field).GetValue(Launcher.GetComponent<UpdateWorker>());
	}

	protected static string Crc(string content)
	{
		// Uses the launcher's own CRC32String over UTF-8, so the lists match what it computes when
		// it checks files.
		return (string)typeof(UpdateWorker).GetMethod("CRC32String", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { Encoding.UTF8.GetBytes(content) });
	}

	protected void Write(string folder, string path, string content)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
		File.WriteAllText(Path.Combine(folder, path), content);
	}

	// The SD state of a player that runs the package's version at currentVersion.
	protected void SdAt(string currentVersion)
	{
		// AppVersion equals the package's 1.0.0, so start-up does not treat this as a new package
		// and clear the SD folders.
		Write(Sd, "VersionInfo/AppVersion.txt", "Version=1.0.0");
		Write(Sd, "VersionInfo/CurrentVersion.txt", "Version=" + currentVersion);
	}

	protected static string PackageFileList
	{
		get { return File.ReadAllText(Path.Combine(Root, "src/Assets/StreamingAssets/VersionInfo/FileList.txt")); }
	}

	// The server's release: Version.txt, a VersionCheckList.txt, and under the version the package's
	// files plus these ones (path, content, ...) in FileList.txt and FileSize.txt, and these files.
	protected void Release(string versionTxt, params string[] files)
	{
		// The ^ anchor keeps BigVersion= and SmallVersion= lines from matching.
		string version = Regex.Match(versionTxt, "^Version=(.*)$", RegexOptions.Multiline).Groups[1].Value;
		var fileList = new StringBuilder(PackageFileList);
		var fileSize = new StringBuilder(File.ReadAllText(Path.Combine(Root, "src/Assets/StreamingAssets/VersionInfo/FileSize.txt")));
		// Files come as path-content pairs; an odd count reads past the end and throws.
		for (int i = 0; i < files.Length; i += 2)
		{
			fileList.AppendLine(files[i] + "=" + Crc(files[i + 1]));
			// Size in UTF-8 bytes: "new" gives Data/new.txt=3.
			fileSize.AppendLine(files[i] + "=" + Encoding.UTF8.GetByteCount(files[i + 1]));
			Write(Www, version + "/" + files[i], files[i + 1]);
		}
		Write(Www, "Version.txt", versionTxt + "\nUsingHttpsRes=0");
		// An entry for 0.9.0 leaves the package's 1.0.0 unlisted. A test that needs 1.0.0 held
		// writes its own list.
		Write(Www, "VersionCheckList.txt", "0.9.0=0.9.0");
		Write(Www, version + "/VersionInfo/FileList.txt", fileList.ToString());
		Write(Www, version + "/VersionInfo/FileSize.txt", fileSize.ToString());
		Write(Www, version + "/UpdateLog.txt", "What is new in " + version);
	}

	// A patch pack: for each file, a 4-byte length, a 1-byte name length, the name and the data.
	protected static byte[] Pack(params string[] files)
	{
		var pack = new MemoryStream();
		for (int i = 0; i < files.Length; i += 2)
		{
			byte[] name = Encoding.UTF8.GetBytes(files[i]);
			byte[] data = Encoding.UTF8.GetBytes(files[i + 1]);
			// The length counts the name-length byte, the name and the data, but not the 4-byte
			// field itself. For example, "UI/a.txt" with "the first file" gives 1 + 8 + 14 = 23,
			// so the record is 27 bytes.
			pack.Write(BitConverter.GetBytes(1 + name.Length + data.Length), 0, 4);
			// Names must stay under 256 bytes to fit this one byte.
			pack.WriteByte((byte)name.Length);
			pack.Write(name, 0, name.Length);
			pack.Write(data, 0, data.Length);
		}
		return pack.ToArray();
	}
}
