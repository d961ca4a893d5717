/*
 * Runs PostProcessWiiPlayer end to end and checks its output. Each test gets a fresh temporary
 * project folder, made the current folder, and the constructor resets the editor statics. Build
 * lays out a staging area and post-processes it into Install. Tests then check the laid-out files,
 * the patched player bytes and the error text captured from Console.Error. Tests share mutable
 * statics and the current folder, so they depend on parallel runs being off. Tests that lay out a
 * player end by waiting for the minimap file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEditor;
using UnityEditorInternal;
using Xunit;

// The editor settings are statics: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PostProcessWiiPlayerTests : IDisposable
{
	/// <summary>
	/// The expected player binaries and maps come from the WiiPlayer folder beside the test
	/// assembly, the same folder Program passes.
	/// </summary>
	static readonly string playerPackage = Path.Combine(AppContext.BaseDirectory, "WiiPlayer");
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own temporary project.
	/// </summary>
	readonly string project = Directory.CreateTempSubdirectory().FullName;
	readonly string install;
	/// <summary>
	/// Collects everything written to Console.Error, where the stub Debug.LogError writes. It is
	/// never cleared within a test, so later assertions also see earlier messages.
	/// </summary>
	readonly StringWriter errors = new StringWriter();

	public PostProcessWiiPlayerTests()
	{
		install = project + "/Install";
		// The tests and Build use paths such as Assets/StreamingAssets and sdk/RVL/lib relative to
		// the project, so it must be the current folder.
		Directory.SetCurrentDirectory(project);
		Console.SetError(errors);
		// The path climbs four folders up from the test output folder, so library builds find an
		// SDK. LibraryBuildRefusesAMissingOrMismatchedSdk overrides it.
		Environment.SetEnvironmentVariable("REVOLUTION_SDK_ROOT", Path.GetFullPath(AppContext.BaseDirectory + "../../../../stubs/RevolutionSDK"));
		// These are the subtarget and debug level the tests change, plus the player settings that
		// AssertPlayer's expected data bytes depend on. gameCode, companyCode and gameVersion are
		// not reset here.
		EditorUserBuildSettings.wiiBuildSubtarget = WiiBuildSubtarget.DVD;
		EditorUserBuildSettings.wiiBuildDebugLevel = WiiBuildDebugLevel.None;
		PlayerSettings.Wii.region = WiiRegion.Europe;
		PlayerSettings.Wii.supportsNunchuk = true;
		PlayerSettings.Wii.supportsMotionPlus = true;
		PlayerSettings.Wii.screenCrashDumps = true;
		PlayerSettings.Wii.controllerCount = 2;
	}

	public void Dispose()
	{
		Directory.Delete(project, true);
	}

	// Lays out the staging area as the editor's build leaves it, then post-processes it into the install folder
	void Build(BuildOptions options = BuildOptions.None)
	{
		// This absolute path and Program's relative Temp/StagingArea name the same folder, because
		// the current folder is the project.
		string stagingArea = project + "/Temp/StagingArea";
		// Only the staging area is cleared, and Install is kept. This lets a second Build in one
		// test check what survives a rebuild.
		FileUtil.DeleteFileOrDirectory(stagingArea);
		Directory.CreateDirectory(stagingArea + "/Data/Resources");
		File.WriteAllText(stagingArea + "/Data/mainData", "main data");
		// Its name ends in -log.txt, which DvdBuildLaysOutTheMasterPlayerAndData requires to stay
		// out of the DDF.
		File.WriteAllText(stagingArea + "/Data/output-log.txt", "log");
		PostProcessWiiPlayer.PostProcess(BuildTarget.Wii, options, install, stagingArea + "/Data", stagingArea, "MyGame", playerPackage);
	}

	void AssertFiles(params string[] paths)
	{
		// A missing file fails with its own path as the message.
		Assert.All(paths, path => Assert.True(File.Exists(install + "/" + path), path));
	}

	// MiniMapBuilder runs beside the build: wait for what it writes
	string ReadWhenWritten(string path)
	{
		// Polls up to 100 times at 100 ms, about ten seconds. If the file never appears,
		// ReadAllText throws and the test fails.
		for (int i = 0; i < 100 && !File.Exists(install + "/" + path); ++i) Thread.Sleep(100);
		return File.ReadAllText(install + "/" + path);
	}

	// The player with the product name, build tag and player data (Europe, nunchuk, motion plus, crash dumps, 2 controllers) in place of the markers
	void AssertPlayer(string source, string built, string variant)
	{
		// Marker offsets found in the source are used unchanged as offsets into the built file, so
		// each marker must be overwritten in place.
		string text = File.ReadAllText(playerPackage + "/" + source);
		byte[] data = File.ReadAllBytes(install + "/" + built);
		// "MyGame" is 6 characters, so reading 7 bytes also checks that a NUL follows right after
		// the name.
		Assert.Equal("MyGame\0", Encoding.ASCII.GetString(data, text.IndexOf("YOUR_PRODUCT_NAME_HERE"), 7));
		// For example, the master variant expects "UnityWii-master r1\0".
		string buildTag = string.Format("UnityWii-{0} r{1}\0", variant, InternalEditorUtility.GetUnityRevision());
		Assert.Equal(buildTag, Encoding.ASCII.GetString(data, text.IndexOf("WII_PLAYER_BUILD_TAG_HERE678901"), buildTag.Length));
		int location = text.IndexOf("WII_PLAYER_DATA12345");
		// The expected ten bytes follow from the constructor's settings, so changing those
		// settings changes this sequence.
		Assert.Equal(new byte[] { 2, 0, 0, 0, 0x04, 0xD2, 0x49, 2, 0, 0 }, data.Skip(location).Take(10));
	}

	string[] FileNames(string folder, string pattern)
	{
		// Sorting makes the comparison independent of the order the file system returns entries.
		return Directory.GetFiles(install + "/" + folder, pattern).Select(Path.GetFileName).OrderBy(name => name).ToArray();
	}

	void AssertLibraries(string playerSubDir, string moduleName, string rvlaux)
	{
		foreach (string variant in new[] { "release", "master" })
		{
			// For example, unity-disk-lib/unity-disk-lib.release.a must become
			// Source/Libs/UnityWii.release.a, patched for the release variant.
			AssertPlayer(playerSubDir + "/" + playerSubDir + "." + variant + ".a", "Source/Libs/" + moduleName + "." + variant + ".a", variant);
			AssertFiles("Source/Libs/ProphecySDK." + variant + ".a", "Source/Libs/" + rvlaux + "." + variant + ".a");
		}
		AssertFiles("Source/Libs/placeholder.txt", "Source/main.cpp", "Source/Unity.cpp", "Source/Unity.h", "MiniMapBuilder.exe", "Package/Data/mainData");
	}

	[Fact]
	public void DvdBuildLaysOutTheMasterPlayerAndData()
	{
		Build();
		// With DVD and debug level None, the master disk player is the one laid out.
		AssertPlayer("unity-disk/unity-disk.master.elf", "Package/WiiPlayer/UnityWii.elf", "master");
		Assert.Equal(File.ReadAllText(playerPackage + "/unity-disk/unity-disk.master.map"), ReadWhenWritten("Package/UnityWii.minimap"));
		AssertFiles("Package/UnityWii.map", "Package/Data/mainData", "Package/Data/HomeButton2/placeholder.txt", "Package/Data/Resources/unity default resources", "run.cmd", "stop.cmd");
		// Only the strap image for the constructor's Europe region is copied.
		Assert.Equal(new[] { "strap_eu.tpl" }, FileNames("Package/Data/Strap", "*"));
		// A build without Development gets no CWAutomation tools.
		Assert.False(Directory.Exists(install + "/CWAutomation"));
		string ddf = File.ReadAllText(install + "/UnityWii.ddf");
		Assert.Contains("=\"Data/mainData\"", ddf);
		Assert.Contains("=\"Data/Strap/strap_eu.tpl\"", ddf);
		Assert.Contains("=\"Data/Resources/unity default resources\"", ddf);
		// The output-log.txt written by Build must not be listed.
		Assert.DoesNotContain("-log.txt", ddf);
	}

	[Fact]
	public void DvdDevelopmentBuildNeedsADebugLevel()
	{
		// Debug level Debug together with Development selects the debug player and adds the
		// CWAutomation tools.
		EditorUserBuildSettings.wiiBuildDebugLevel = WiiBuildDebugLevel.Debug;
		Build(BuildOptions.Development);
		AssertPlayer("unity-disk/unity-disk.debug.elf", "Package/WiiPlayer/UnityWii.elf", "debug");
		AssertFiles("CWAutomation/CWAutomation.exe", "CWAutomation/hio2.dll", "CWAutomation/Hio2Wrapper.dll");
		// This waits for the first build's minimap before Install is deleted below.
		ReadWhenWritten("Package/UnityWii.minimap");

		// The second pass keeps debug level Debug but drops Development. It must log the
		// inconsistency and create no Install.
		Directory.Delete(install, true);
		Build();
		Assert.Contains("BuildOptions are inconsistent", errors.ToString());
		Assert.False(Directory.Exists(install));
	}

	[Fact]
	public void StreamingAssetsEndUpInPackageData()
	{
		// The nested folder checks that subfolders are kept both on disk and in the DDF path.
		Directory.CreateDirectory("Assets/StreamingAssets/movies");
		File.WriteAllText("Assets/StreamingAssets/movies/intro.txt", "intro");
		Build();
		Assert.Equal("intro", File.ReadAllText(install + "/Package/Data/StreamingAssets/movies/intro.txt"));
		Assert.Contains("=\"Data/StreamingAssets/movies/intro.txt\"", File.ReadAllText(install + "/UnityWii.ddf"));
		ReadWhenWritten("Package/UnityWii.minimap");
	}

	[Fact]
	public void CopyAndModifyUnityFileRefusesAPlayerWithoutAMarker()
	{
		string player = File.ReadAllText(playerPackage + "/unity-disk/unity-disk.master.elf");
		// Each pass removes one marker from an otherwise valid master player. The copy must fail
		// and name that marker.
		foreach (string marker in new[] { "YOUR_PRODUCT_NAME_HERE", "WII_PLAYER_BUILD_TAG_HERE678901", "WII_PLAYER_DATA12345" })
		{
			File.WriteAllText("player.elf", player.Replace(marker, "MISSING"));
			Assert.False(PostProcessWiiPlayer.CopyAndModifyUnityFile("player.elf", "built.elf", "MyGame", "master"));
			Assert.Contains(string.Format("Failed to find '{0}'", marker), errors.ToString());
		}
		// None of the three failures may leave an output file.
		Assert.False(File.Exists("built.elf"));
	}

	[Fact]
	public void WiiWareBuildLaysOutThePackageWithTheRegionsManualPages()
	{
		EditorUserBuildSettings.wiiBuildSubtarget = WiiBuildSubtarget.WiiWare;
		// These three statics are not reset by the constructor, so they keep these values in later
		// tests.
		PlayerSettings.Wii.gameCode = "RUNE";
		PlayerSettings.Wii.companyCode = "01";
		PlayerSettings.Wii.gameVersion = "2";
		Build();
		AssertPlayer("unity-wiiware/unity-wiiware.master.elf", "Package/WiiWarePlayer/UnityWii.elf", "master");
		Assert.Equal(File.ReadAllText(playerPackage + "/unity-wiiware/unity-wiiware.master.map"), ReadWhenWritten("Package/Data/UnityWii.minimap"));
		AssertFiles("Package/UnityWii.map", "runNMenu.cmd", "runWad.cmd", "stop.cmd", "WadBuilderCS.exe", "Package/Viewer/placeholder.txt",
					"Package/Shared/StrapImage.arc", "Package/Shared/placeholder.txt", "Package/Data/mainData", "Package/Data/Resources/unity default resources",
					"Package/Data/hbm/network.csv", "Package/Data/hbm/home.csv", "Package/Data/hbm/HomeButtonSe.arc");
		string wadSettings = File.ReadAllText(install + "/wadSettings.xml");
		Assert.Contains("<GameCode>\"RUNE\"</GameCode>", wadSettings);
		Assert.Contains("<CompanyCode>\"01\"</CompanyCode>", wadSettings);
		Assert.Contains("<Version>\"2\"</Version>", wadSettings);
		// ElfName uses backslashes. It names UnityWii.elf here but Unity.elf in the library
		// subtarget.
		Assert.Contains(@"<ElfName>Package\WiiWarePlayer\UnityWii.elf</ElfName>", wadSettings);
		string[] europe = { "manualPageEng.tpl", "manualPageFra.tpl", "manualPageGer.tpl", "manualPageIta.tpl", "manualPageNed.tpl", "manualPageSpa.tpl" };
		Assert.Equal(europe, FileNames("Package/Data/hbm", "manualPage*"));

		// Install is kept between builds, so the Europe manual pages from the first build must be
		// gone after this one.
		PlayerSettings.Wii.region = WiiRegion.Japan;
		Build();
		Assert.Equal(new[] { "manualPageJpn.tpl" }, FileNames("Package/Data/hbm", "manualPage*"));
		ReadWhenWritten("Package/Data/UnityWii.minimap");
	}

	[Fact]
	public void DvdLibraryBuildLaysOutTheSourceAndKeepsEditedSources()
	{
		EditorUserBuildSettings.wiiBuildSubtarget = WiiBuildSubtarget.DVDLibrary;
		Build();
		AssertLibraries("unity-disk-lib", "UnityWii", "rvlaux-wii");
		AssertFiles("UnityWiiDVD.mcp", "PostLinker.bat", "run.cmd", "stop.cmd", "UnityWii.ddf");

		// A source edited in Install must survive a rebuild.
		File.WriteAllText(install + "/Source/main.cpp", "edited");
		Build();
		Assert.Equal("edited", File.ReadAllText(install + "/Source/main.cpp"));
	}

	[Fact]
	public void WiiWareLibraryBuildLaysOutTheSourceAndWadSettings()
	{
		EditorUserBuildSettings.wiiBuildSubtarget = WiiBuildSubtarget.WiiWareLibrary;
		Build();
		AssertLibraries("unity-wiiware-lib", "UnityWiiWare", "rvlaux-wiiware");
		AssertFiles("UnityWiiWare.mcp", "SetupEnvVarsLoadProject.cmd", "Package/Viewer/placeholder.txt", "Package/Shared/StrapImage.arc", "Package/Data/hbm/home.csv");
		Assert.Contains(@"<ElfName>Package\WiiWarePlayer\Unity.elf</ElfName>", File.ReadAllText(install + "/wadSettings.xml"));
		// PostLinker.bat must end with the WadBuilderCS.exe call followed by a newline.
		Assert.EndsWith("WadBuilderCS.exe" + Environment.NewLine, File.ReadAllText(install + "/PostLinker.bat"));
	}

	[Fact]
	public void LibraryBuildRefusesAMissingOrMismatchedSdk()
	{
		EditorUserBuildSettings.wiiBuildSubtarget = WiiBuildSubtarget.DVDLibrary;
		// With the variable unset, only the logged message is checked.
		Environment.SetEnvironmentVariable("REVOLUTION_SDK_ROOT", null);
		Build();
		Assert.Contains("REVOLUTION_SDK_ROOT is not set", errors.ToString());

		string sdkDefinition = "RVL_SDK - OS \trelease build:";
		Directory.CreateDirectory("sdk/RVL/lib");
		// os.a holds the SDK marker followed by a build text that does not match. The build must
		// refuse it and create no Install.
		File.WriteAllText("sdk/RVL/lib/os.a", sdkDefinition + "Jan  1 2009 00:00:00\n");
		Environment.SetEnvironmentVariable("REVOLUTION_SDK_ROOT", project + "/sdk");
		Build();
		Assert.Contains("Your RVL_SDK version is incorrect", errors.ToString());
		Assert.False(Directory.Exists(install));

		// A missing file gives an empty string and a message naming the file.
		Assert.Equal(string.Empty, PostProcessWiiPlayer.GetOSVersionFromFile("missing.a", sdkDefinition));
		Assert.Contains("missing.a", errors.ToString());
		// A version text in this other layout also gives an empty string and logs a parsing error.
		File.WriteAllText("spaces.a", sdkDefinition + "2009-01-01 00:00:00 x\n");
		Assert.Equal(string.Empty, PostProcessWiiPlayer.GetOSVersionFromFile("spaces.a", sdkDefinition));
		Assert.Contains("Error while parsing OS version", errors.ToString());
	}
}
