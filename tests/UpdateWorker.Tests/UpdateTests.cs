/*
 * Runs the launcher end to end against a local release folder and checks what an update leaves on
 * the device, including merged resources, the rewritten version files, the kept download after a
 * failed merge, the mobile-network prompt for a 3 MB update and the patch pack taken in update
 * mode 1.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class UpdateTests : LauncherTest
{
	/// <summary>
	/// Server version info for 1.0.1; each test publishes it with Release.
	/// </summary>
	const string Next = "Version=1.0.1\nBigVersion=1\nSmallVersion=3";

	[Fact]
	public void AnUpdateDownloadsChecksAndMergesTheChangedFiles()
	{
		SdAt("1.0.0");
		// The local list names old.txt and kept.txt, so the update must drop one and keep the
		// other.
		Write(Sd, "VersionInfo/FileList.txt", PackageFileList + "Data/old.txt=1\nData/kept.txt=2\n");
		Write(Sd, "Resources/Data/old.txt", "old");
		Write(Sd, "TempDownload/Data/kept.txt", "kept");
		Release(Next, "Data/new.txt", "new", "Data/kept.txt", "kept");
		File.Delete(Www + "/1.0.1/Data/kept.txt");
		Boot();
		Until("Driver: the game has started");
		Assert.Equal("new", File.ReadAllText(Sd + "/Resources/Data/new.txt"));
		Assert.Equal("kept", File.ReadAllText(Sd + "/Resources/Data/kept.txt"));
		// old.txt is not in the 1.0.1 list, so merging deletes it.
		Assert.False(File.Exists(Sd + "/Resources/Data/old.txt"));
		Assert.False(Directory.Exists(Sd + "/TempDownload"));
		Assert.Contains("Data/new.txt=" + Crc("new"), File.ReadAllText(Sd + "/VersionInfo/FileList.txt"));
		// The size is the byte count of "new", which is 3.
		Assert.Contains("Data/new.txt=3", File.ReadAllText(Sd + "/VersionInfo/FileSize.txt"));
		Assert.Equal("Version=1.0.1", File.ReadAllText(Sd + "/VersionInfo/CurrentVersion.txt"));
		Assert.Equal("SmallVersion=3", File.ReadAllText(Sd + "/VersionInfo/CurrentSmallVersion.txt"));
		// AppVersion stays at the package's 1.0.0, because a resource update changes only the
		// current version.
		Assert.Equal("Version=1.0.0", File.ReadAllText(Sd + "/VersionInfo/AppVersion.txt"));
		// Only new.txt is fetched, so the count is 1/1, and its 3 bytes show as 0KB.
		Assert.Contains("txtTotalDetailProgress: 下載進度：0KB/0KB  (1/1)", Log);
		Assert.DoesNotContain("PanelTip/", Log);
	}

	[Fact]
	public void AFileThatCannotBeMergedKeepsTheVersionAndTheDownload()
	{
		SdAt("1.0.0");
		Release(Next, "Data/new.txt", "new");
		// A directory where the merged file must go makes the merge fail.
		Directory.CreateDirectory(Sd + "/Resources/Data/new.txt");
		Boot();
		Until("整合資源出錯");
		Assert.Equal("Version=1.0.0", File.ReadAllText(Sd + "/VersionInfo/CurrentVersion.txt"));
		Assert.Equal("new", File.ReadAllText(Sd + "/TempDownload/Data/new.txt"));
		Assert.DoesNotContain("Driver", Log);
	}

	// A 3 MB update, with an UpdateLog.txt that has a tip for the small package.
	void BigRelease()
	{
		Release(Next, "Data/big.txt", "big");
		// Raises the listed size from 3 to 3145728 bytes, which is 3 MB, while the file itself
		// stays 3 bytes.
		Write(Www, "1.0.1/VersionInfo/FileSize.txt", File.ReadAllText(Www + "/1.0.1/VersionInfo/FileSize.txt").Replace("Data/big.txt=3", "Data/big.txt=3145728"));
		Write(Www, "1.0.1/UpdateLog.txt", "For everyone<smallpkgtip>For the small package</smallpkgtip>");
	}

	[Fact]
	public void AnUpdateOver2MbShowsItsLogAndDownloadsNothingBeforeOk()
	{
		BigRelease();
		Boot("IsSmallPkg=1");
		// Switching to carrier data after boot is what brings up the prompt.
		Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
		Until("Scroll/Text: 當前網路為移動網路");
		// Only the text inside the smallpkgtip tags is shown to a small package, and "For
		// everyone" is left out.
		Assert.Contains("最新版本為1.0.1，需要下載約3MB\n\nFor the small package\n", Log);
		// Waits half a second so that any download started before the tap would show up.
		Player.RunUntil(() => false, 0.5);
		Assert.False(Directory.Exists(Sd + "/TempDownload"));
		Tap("btnOk");
		Until("Driver: the game has started");
		Assert.Equal("big", File.ReadAllText(Sd + "/Resources/Data/big.txt"));
	}

	[Fact]
	public void TheSmallPackagesFirstUpdateOnWifiStartsWithoutAsking()
	{
		BigRelease();
		Boot("IsSmallPkg=1");
		Until("Driver: the game has started");
		Assert.DoesNotContain("PanelTip/", Log);
		Assert.Equal("big", File.ReadAllText(Sd + "/Resources/Data/big.txt"));
	}

	[Fact]
	public void OutsideEntriesAreNotDownloadedAndAreWrittenBackAsOutside()
	{
		SdAt("1.0.0");
		Release(Next);
		// An entry marked outside has no file on the server and must pass through to the local
		// list unchanged.
		File.AppendAllText(Www + "/1.0.1/VersionInfo/FileList.txt", "Data/dlc.txt=ABC=outside\n");
		Boot();
		Until("Driver: the game has started");
		Assert.Contains("Data/dlc.txt=ABC=outside", File.ReadAllText(Sd + "/VersionInfo/FileList.txt"));
	}

	[Fact]
	public void UpdateModeOneTakesThePatchPack()
	{
		SdAt("1.0.0");
		// UpdateMode=1 sends the update to the pack under the PatchVersion folder p1.
		Release(Next + "\nUpdateMode=1\nPatchVersion=p1", "Data/new.txt", "new");
		Directory.CreateDirectory(Www + "/p1/patch");
		File.WriteAllBytes(Www + "/p1/patch/p1.dat", Pack("UI/patched.txt", "from the pack"));
		Boot();
		Until("Driver: the game has started");
		Assert.Equal("from the pack", File.ReadAllText(Sd + "/Resources/UI/patched.txt"));
	}
}
