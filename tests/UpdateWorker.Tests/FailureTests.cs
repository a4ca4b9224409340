using System.IO;
using Xunit;

public class FailureTests : LauncherTest
{
	// An update whose one changed file the server does not have.
	void MissingFile(string path)
	{
		// SD is at 1.0.0 and the release is 1.0.1 with one extra file. Deleting that file from the
		// server makes its download fail, so the launcher ends on the retry button.
		SdAt("1.0.0");
		Release("Version=1.0.1\nBigVersion=1\nSmallVersion=0", path, "new");
		File.Delete(Www + "/1.0.1/" + path);
		Boot();
		Until("btnOk/Text: 重試");
	}

	[Fact]
	public void AFailedDownloadIsTriedThreeTimesReportedOnceAndRetried()
	{
		MissingFile("Data/new.txt");
		Assert.Contains("】下载失败3 http://127.0.0.1:18650/1.0.1/Data/new.txt", Log);
		Assert.True(Player.RunUntil(() => ApmRecords("code=1013&code_msg=文件多次下载失败 http://127.0.0.1:18650/1.0.1/Data/new.txt").Length == 1, 5));
		// Once the file exists on the server, the retry tap downloads it and the game starts.
		Write(Www, "1.0.1/Data/new.txt", "new");
		Tap("btnOk");
		Until("Driver: the game has started");
		Assert.Equal("new", File.ReadAllText(Sd + "/Resources/Data/new.txt"));
	}

	[Fact]
	public void AFileWhoseCrcIsWrongFailsEveryTryAndIsReportedOncePerUrl()
	{
		SdAt("1.0.0");
		Release("Version=1.0.1\nBigVersion=1\nSmallVersion=0", "Data/bad.txt", "good");
		Write(Www, "1.0.1/Data/bad.txt", "corrupt");
		Boot();
		Until("btnOk/Text: 重試");
		// The first round logs three CRC failures. A retry tap adds three more, for six in all.
		Assert.Equal(3, Count("】校验失败"));
		Tap("btnOk");
		Assert.True(Player.RunUntil(() => Count("】校验失败") == 6, 5));
		// Runs half a second longer, so a late second APM post would arrive before Assert.Single
		// counts the posts.
		Player.RunUntil(() => false, 0.5);
		Assert.Single(ApmRecords("code=1013&code_msg=文件多次下载失败 http://127.0.0.1:18650/1.0.1/Data/bad.txt 校验失败1"));
		Assert.False(File.Exists(Sd + "/Resources/Data/bad.txt"));
	}

	[Fact]
	public void PausingWhileDownloadingTellsApmTheProgress()
	{
		MissingFile("Data/paused.txt");
		// Sent while the launcher waits on the failed download, so the reported progress is 0KB of
		// 0KB.
		Launcher.SendMessage("OnApplicationPause", true);
		Assert.True(Player.RunUntil(() => ApmRecords("code=1020&code_msg=下载资源时玩家离开app,下载进度：0KB/0KB,文件名:Data/paused.txt)").Length == 1, 5));
	}

	[Fact]
	public void ApmErrorsArePostedAndAUniqueCodeOnlyOnce()
	{
		UpdateWorker.SendLogServer(1901, "first {0} 1+1=2 & 中", "error");
		UpdateWorker.SendLogServerUnique(1902, "unique");
		UpdateWorker.SendLogServerUnique(1902, "again");
		Assert.True(Player.RunUntil(() => ApmRecords("code=1901&code_msg=first error 1+1=2 & 中&").Length == 1 && ApmRecords("code=1902&").Length == 1, 5));
		Player.RunUntil(() => false, 0.5);
		Assert.Single(ApmRecords("code=1902&"));
	}

	[Fact]
	public void TheDebugKeypadStaysLockedOnAWrongPasswordAndItsMenuWorksBehindIt()
	{
		SdAt("1.0.0");
		Write(Sd, "Resources/Data/a.txt", "a");
		Release("Version=1.0.1\nBigVersion=1\nSmallVersion=0\nPrepareVersion=1.0.0\nPrepareBigVersion=1\nPrepareSmallVersion=0");
		Boot("", "A", "D", "G");
		Until("txtVersion:");
		Tap("1", "2", "3", "Enter", "退出調試模式");
		// A wrong code keeps m_debuging true, and the version check never runs.
		Assert.True((bool)Value("m_debuging"));
		Assert.DoesNotContain("檢查版本更新", Log);

		// Sets the private password CRC field by reflection before the menu taps that follow.
		Field("m_passwordCRC").SetValue(Launcher.GetComponent<UpdateWorker>(), "927F9E58");
		Tap("清空SD卡", "使用測試伺服器列表", "使用測試更新位址", "退出調試模式");
		Until("已經是最新版本");
		// With the test update address chosen, the server version comes out as the release's
		// PrepareVersion, 1.0.0.
		Assert.Equal("1.0.0", Global.Dic["ServerVersion"]);
		Assert.True(Global.useDebugServerlistUrl);
		Assert.False(File.Exists(Sd + "/Resources/Data/a.txt"));

		// A second boot skips the update: it reaches the up-to-date text without the version-check
		// log line.
		Boot("", "A", "D", "G");
		Until("txtVersion:");
		Field("m_passwordCRC").SetValue(Launcher.GetComponent<UpdateWorker>(), "927F9E58");
		Tap("跳過更新", "退出調試模式");
		Until("已經是最新版本");
		Assert.DoesNotContain("檢查版本更新", Log);
	}
}
