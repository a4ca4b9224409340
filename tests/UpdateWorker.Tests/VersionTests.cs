/*
 * Checks the launcher's version decisions by reading the values it leaves in Global.Dic, by
 * calling NeedUpdate and NeedPackageUpdate directly, and by checking the store address it opens.
 * The tests also cover the calls it makes to the Android activity and the resources it deletes on
 * other platforms when the app version changes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class VersionTests : LauncherTest
{
	/// <summary>
	/// Small version 0, so these releases differ from a 1.0.0 install only in Version.
	/// </summary>
	const string Next = "Version=1.0.1\nBigVersion=1\nSmallVersion=0";

	[Fact]
	public void TheVersionCheckTakesTheServersListsWhenAnUpdateIsDue()
	{
		SdAt("1.0.0");
		Release(Next, "Data/new.txt", "new");
		// The outside entry must land in OutsideDic with its checksum ABC, not in
		// ServerVersionDic.
		File.AppendAllText(Www + "/1.0.1/VersionInfo/FileList.txt", "Data/dlc.txt=ABC=outside\n");
		Boot();
		Until("checkUpdate()");
		Assert.Equal("1.0.1", Global.Dic["ServerVersion"]);
		Assert.Equal(Crc("new"), ((Dictionary<string, string>)Global.Dic["ServerVersionDic"])["Data/new.txt"]);
		Assert.Equal("3", ((Dictionary<string, string>)Global.Dic["ServerFileSizeDic"])["Data/new.txt"]);
		Assert.Equal("ABC", ((Dictionary<string, string>)Global.Dic["OutsideDic"])["Data/dlc.txt"]);
	}

	[Fact]
	public void TheCheckListEntryForThePackageAndANewerPackageKeepTheCurrentVersion()
	{
		SdAt("1.0.0");
		Release(Next);
		// The check list maps the package's 1.0.0 to 1.0.0, so the server version becomes 1.0.0
		// even though 1.0.1 is released.
		Write(Www, "VersionCheckList.txt", "1.0.0=1.0.0");
		Boot();
		Until("已經是最新版本");
		Assert.Equal("1.0.0", Global.Dic["ServerVersion"]);

		// A release older than the package also leaves 1.0.0 in place.
		Release("Version=0.9.9\nBigVersion=1\nSmallVersion=0");
		Boot();
		Until("已經是最新版本");
		Assert.Equal("1.0.0", Global.Dic["ServerVersion"]);

		// Versions compare by number: 1.0.10 is newer than the package's 1.0.9.
		Release("Version=1.0.10\nBigVersion=1\nSmallVersion=0");
		Boot("Version=1.0.9");
		Until("checkUpdate()");
		Assert.Equal("1.0.10", Global.Dic["ServerVersion"]);
	}

	[Fact]
	public void NeedUpdateAndNeedPackageUpdateFollowTheServerVersions()
	{
		Boot();
		Global.currentVersion = "1.0.0";
		Global.Dic["currentSmallVersion"] = "0";
		Global.Dic["LocalBigVersion"] = "1";
		// Each row holds the server Version, BigVersion and SmallVersion, then the expected
		// NeedUpdate and NeedPackageUpdate; for example, small version 1 against the local 0 gives
		// "TrueFalse", and big version 2 with 2.0.0 gives "FalseTrue".
		foreach (string[] server in new[] { new[] { "1.0.0", "1", "0", "False", "False" }, new[] { "1.0.0", "1", "1", "True", "False" },
			new[] { "2.0.0", "2", "0", "False", "True" }, new[] { "2.0.999", "2", "0", "True", "True" } })
		{
			Global.Dic["ServerVersion"] = server[0];
			Global.Dic["ServerBigVersion"] = server[1];
			Global.Dic["ServerSmallVersion"] = server[2];
			// Joining both results into one string lets a single assertion check the pair.
			Assert.Equal(server[3] + server[4], Call("NeedUpdate").ToString() + Call("NeedPackageUpdate"));
		}
	}

	[Fact]
	public void ANewBigVersionSendsAndroidToGooglePlay()
	{
		SdAt("1.0.0");
		Boot();
		Until("btnOk/Text: 重試");
		Release("Version=2.0.0\nBigVersion=2\nSmallVersion=0\ngoogleEnAddress=https://play.example/store?id=launcher");
		Tap("btnOk");
		Until("點擊更新前往Google商店下載");
		Tap("btnOk");
		Until("Application.OpenURL https://play.example/store?id=launcher");
		Player.RunUntil(() => false, 0.5);
		// Opening the store ends the flow, so the game never starts.
		Assert.DoesNotContain("Driver: the game has started", Log);
	}

	[Fact]
	public void ANewBigVersionSendsAnIphoneToTheAppStoreAndStopsWithoutAnAddress()
	{
		SdAt("1.0.0");
		Release("Version=2.0.0\nBigVersion=2\nSmallVersion=0\niOSUpdateAddress=https://apps.example/launcher");
		Boot();
		Application.platform = RuntimePlatform.IPhonePlayer;
		Until("點擊更新前往AppStore下載");
		Tap("btnOk");
		Until("Application.OpenURL https://apps.example/launcher");

		// This release has only an iOS address, so the boot that follows stops on the empty Google
		// address without showing a tip panel.
		Boot();
		Until("google新包更新位址為空");
		Assert.DoesNotContain("PanelTip/", Log);
	}

	[Fact]
	public void TheAndroidActivityIsCalledAndItsCheckUpdateMessageRunsTheResourceCheck()
	{
		SdAt("1.0.1");
		Release(Next);
		Boot();
		Until("StartLoadingLog()");
		// The activity is given the callback object, set to debug and asked to check, in this
		// order, before the log opens.
		Assert.Contains("Call setAndroidCallbackUnityObjectName(UpdateWorker)\nAndroidJavaObject.Call setDebug(True)\nAndroidJavaObject.Call checkUpdate()\nAndroidJavaObject.Call OpenLog()", Log);
		Launcher.SendMessage("AndroidCheckUpdate", "onNotNewVersion");
		// The boot's own check gave the first message, and the sent onNotNewVersion gives the
		// second.
		Assert.Equal(2, Count("已經是最新版本"));

		// An update with no outside list stored still saves the server's file list.
		Global.Dic.Remove("OutsideDic");
		// Lowering the current version makes the server's 1.0.1 an update, so the file list is
		// written on this second pass.
		Global.currentVersion = "1.0.0";
		Launcher.SendMessage("AndroidCheckUpdate", "onNotNewVersion");
		Assert.True(File.Exists(Sd + "/VersionInfo/FileList.txt"));
	}

	[Fact]
	public void OnOtherPlatformsANewAppVersionDeletesResourcesThatDifferFromTheServerList()
	{
		Write(Sd, "VersionInfo/AppVersion.txt", "Version=0.9.0");
		Write(Sd, "VersionInfo/CurrentVersion.txt", "Version=1.0.0");
		Write(Sd, "Resources/Font/Normal.assetbundle", "");
		// This bundle differs from what the server list holds, unlike Normal.assetbundle, so only
		// it is deleted.
		Write(Sd, "Resources/UI/Update/PanelUpdateBg.assetbundle", "PanelUpdateBg Image\nPanelUpdateBg/imgOld Image");
		Release("Version=1.0.0\nBigVersion=1\nSmallVersion=0");
		Boot("IsSmallPkg=1");
		Application.platform = RuntimePlatform.LinuxPlayer;
		Until("Driver: the game has started");
		Assert.True(File.Exists(Sd + "/Resources/Font/Normal.assetbundle"));
		Assert.False(File.Exists(Sd + "/Resources/UI/Update/PanelUpdateBg.assetbundle"));
		Assert.DoesNotContain("AndroidJavaObject", Log);
	}
}
