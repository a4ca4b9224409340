/*
 * Tests the launcher's start-up: writing a patch pack that arrives in pieces, building the UI and
 * reading the SD state, missing UI bundles, the ETC material on images, clearing SD when the
 * package version changes, and starting the game from Client.dll. Several tests reach private
 * members of UpdateWorker by reflection through LauncherTest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests : LauncherTest
{
	[Fact]
	public void ReceiveDataWritesAPackCutInsideALengthHeader()
	{
		Boot();
		byte[] pack = Pack("UI/a.txt", "the first file", "UI/Update/b.txt", "the second");
		// The first record is 4 + 1 + 8 ("UI/a.txt") + 14 ("the first file") = 27 bytes. So cut =
		// 29, which falls two bytes into the second record's 4-byte length header.
		int cut = Pack("UI/a.txt", "the first file").Length + 2;
		var worker = Launcher.GetComponent<UpdateWorker>();
		// Each ReceiveData call passes a chunk and its length. The files land under TempDownload
		// on SD.
		worker.ReceiveData(pack.Take(cut).ToArray(), cut);
		worker.ReceiveData(pack.Skip(cut).ToArray(), pack.Length - cut);
		Assert.Equal("the second", File.ReadAllText(Sd + "/TempDownload/UI/Update/b.txt"));

		// The header's other half comes in chunks of under four bytes: one byte, then one with the record's first.
		Directory.Delete(Sd + "/TempDownload", true);
		worker.ReceiveData(pack.Take(cut).ToArray(), cut);
		worker.ReceiveData(pack.Skip(cut).Take(1).ToArray(), 1);
		worker.ReceiveData(pack.Skip(cut + 1).Take(2).ToArray(), 2);
		worker.ReceiveData(pack.Skip(cut + 3).ToArray(), pack.Length - cut - 3);
		Assert.Equal("the first file", File.ReadAllText(Sd + "/TempDownload/UI/a.txt"));
		Assert.Equal("the second", File.ReadAllText(Sd + "/TempDownload/UI/Update/b.txt"));
	}

	[Fact]
	public void StartUpBuildsTheUiAndReadsTheSdStateFirst()
	{
		// SD at 1.0.3 with its own small version and file list. The version text must show the SD
		// version, not the package's.
		SdAt("1.0.3");
		Write(Sd, "VersionInfo/CurrentSmallVersion.txt", "SmallVersion=2");
		Write(Sd, "VersionInfo/FileList.txt", "UI/Update/PanelUpdate.assetbundle=41D5637A\nData/sd.txt=ABC");
		Write(Sd, "Resources/Data/sd.txt", "kept");
		Boot();
		Until("txtVersion: 當前版本：1.0.3");
		var canvas = (GameObject)Value("m_rootCanvasGo");
		Assert.NotNull(canvas.transform.Find("PanelUpdateBg(Clone)"));
		Assert.NotNull(Value("m_txtMsg"));
		Assert.False(((GameObject)Value("m_panelTip")).activeSelf);
		Assert.Equal("1.0.0", Global.appVersion);
		Assert.Equal("http://127.0.0.1:18650/", Global.Dic["UpdateUrl"]);
		Assert.Equal("2", Global.Dic["currentSmallVersion"]);
		// LocalVersionDic carries entries from the SD file list, including one the package does
		// not have.
		Assert.Equal("ABC", ((Dictionary<string, string>)Global.Dic["LocalVersionDic"])["Data/sd.txt"]);
		Assert.Equal("751", ((Dictionary<string, string>)Global.Dic["LocalFileSizeDic"])["UI/Update/PanelUpdate.assetbundle"]);
		// SD's AppVersion matches the package (1.0.0), so SD resources are kept. Compare
		// ANewPackageVersionClearsTheSdFolders.
		Assert.True(File.Exists(Sd + "/Resources/Data/sd.txt"));
	}

	[Fact]
	public void MissingUiBundlesAreReportedAndTheGameStillStarts()
	{
		SdAt("1.0.1");
		Release("Version=1.0.1\nBigVersion=1\nSmallVersion=0");
		// Removed makes Boot use a copy of the package without these four bundles. The launcher
		// reports APM code 1001 once, and the game still starts.
		Removed = new[] { "UI/Update/PanelUpdateBg.assetbundle", "AtlasAlpha/UpdateWorker_a.assetbundle", "Shader/SpriteETC.assetbundle", "UI/Update/PanelUpdate.assetbundle" };
		Boot();
		Until("Driver: the game has started");
		Assert.True(Player.RunUntil(() => ApmRecords("code=1001&").Length == 1, 5));
	}

	[Fact]
	public void TheEtcMaterialGoesOnEveryImageWhoseTextureIsNamedWithAnUnderscore()
	{
		var panel = new GameObject("PanelUpdate");
		panel.AddComponent<Image>();
		var child = new GameObject("imgProgress");
		child.transform.SetParent(panel.transform, false);
		Image image = child.AddComponent<Image>();
		image.sprite = new Sprite { texture = new Texture2D { name = "UpdateWorker_rgb" } };
		var etcShader = new Shader { name = "UI/SpriteETC" };
		// DealImageEtc is static and private. It gets the panel, the ETC shader and a texture, and
		// the child image's texture name holds an underscore.
		typeof(UpdateWorker).GetMethod("DealImageEtc", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { panel, etcShader, new Texture2D() });
		Assert.Same(etcShader, image.material.shader);
	}

	[Fact]
	public void ANewPackageVersionClearsTheSdFolders()
	{
		// The SD app version 0.9.0 differs from the package's 1.0.0. After boot, both TempDownload
		// and Resources have been emptied.
		Write(Sd, "VersionInfo/AppVersion.txt", "Version=0.9.0");
		Write(Sd, "VersionInfo/CurrentVersion.txt", "Version=0.9.5");
		Write(Sd, "TempDownload/Data/a.txt", "a");
		Write(Sd, "Resources/Data/b.txt", "b");
		Boot();
		Until("txtVersion: 當前版本：1.0.0");
		Assert.False(File.Exists(Sd + "/TempDownload/Data/a.txt"));
		Assert.False(File.Exists(Sd + "/Resources/Data/b.txt"));
	}

	[Fact]
	public void TheGameStartsFromThePackagesClientDll()
	{
		SdAt("1.0.1");
		Release("Version=1.0.1\nBigVersion=1\nSmallVersion=0");
		Boot();
		Until("Driver: the game has started");
		var canvas = (GameObject)Value("m_rootCanvasGo");
		Assert.Contains("已經是最新版本", Log);
		Assert.Contains(PlayerLoop.roots, go => go.name == "Driver" && go.GetComponent<MonoBehaviour>().GetType().Name == "Driver");
		Assert.True(PlayerLoop.quit);
		// The Driver stub quits the player. The canvas and the launcher then count as false once
		// they are destroyed.
		Assert.True(Player.RunUntil(() => !canvas && !Launcher, 5));

		// Bytes that are not an assembly at this SD path make the next boot report a parse failure
		// with the CRC of those bytes, so this SD copy is what gets parsed.
		Write(Sd, "Resources/Managed/Client.dll.bytes", "not an assembly");
		Boot();
		Until("主程序集解析失败");
		Assert.True(Player.RunUntil(() => ApmRecords("code=1018&code_msg=主程序集解析失败 " + Crc("not an assembly") + "&").Length == 1, 5));
	}
}
