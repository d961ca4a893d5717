/*
 * Finishes a Wii player build. PostProcess reads the editor build settings to choose between a
 * disc and a downloadable layout, each as a standalone player or as a library. It copies the
 * matching player binaries and support files from the player package into the staging area, then
 * rebuilds the install folder and moves the staged Data folder into it. Player binaries are not
 * copied as-is: CopyAndModifyUnityFile patches placeholder strings and a packed settings block
 * inside them. PostProcess fills the static fields that the helpers read, so those helpers give
 * correct results only once it has started. Disc builds end with a generated layout file that
 * lists the packaged data files.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEditor;
using Debug = UnityEngine.Debug;


/// <summary>
/// All members are static and the class keeps no instance state; the static fields below describe
/// the build in progress and are overwritten at the start of every PostProcess call.
/// </summary>
class PostProcessWiiPlayer
{
	// stored result of BuildPipeline.GetBuildToolsDirectory(BuildTarget.Wii)
	static string wiiBuildTools;
	/// <summary>
	/// Set to "UnityWiiWare" only for the WiiWareLibrary subtarget and to "UnityWii" otherwise; it
	/// is the base name of the staged binary, its map file and the disc layout file.
	/// </summary>
	static string moduleName;
	/// <summary>
	/// ".a" for either library subtarget, ".elf" for the standalone players.
	/// </summary>
	static string moduleExtension;
	static string moduleNameExt;
	/// <summary>
	/// Read by CreateDirectoryStructure to decide whether the CWAutomation folder is rebuilt, so it
	/// must be set before that call.
	/// </summary>
	static bool isDevelopmentBuild;


	/// <summary>
	/// Pack = 1 removes all padding, so the marshalled bytes sit back to back: 1+1+4+1+1+4×4 = 24
	/// bytes, which passes the 32-byte limit checked in CopyAndModifyUnityFile.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct PlayerData
	{
		// mirrors WiiPlayerData.h
		public byte region;
		public byte hbmConfirmMessage;
		public Int32 movieMemKB;
		/// <summary>
		/// Bit flags filled from the controller and debug settings: bit 0 Nunchuk, 1 Classic
		/// Controller, 2 Balance Board, 3 MotionPlus, 5 floating point exceptions, 6 screen crash
		/// dumps.
		/// </summary>
		public byte mixed;
		public byte controllerCount;
		public Int32 memorySetup0;
		public Int32 memorySetup1;
		public Int32 memorySetup2;
		public Int32 memorySetup3;
	}

	/// <summary>
	/// Together with IsLibraryBuild this splits the four subtargets into disc or downloadable, and
	/// standalone or library.
	/// </summary>
	internal static bool IsDVDBuild()
	{
		WiiBuildSubtarget target = EditorUserBuildSettings.wiiBuildSubtarget;
		return (target == WiiBuildSubtarget.DVD || target == WiiBuildSubtarget.DVDLibrary);
	}

	internal static bool IsLibraryBuild()
	{
		WiiBuildSubtarget target = EditorUserBuildSettings.wiiBuildSubtarget;
		return (target == WiiBuildSubtarget.DVDLibrary || target == WiiBuildSubtarget.WiiWareLibrary);
	}

	/// <summary>
	/// The returned name serves as a folder in the player package and also as the file-name prefix
	/// inside it. For example, DVD with variant "release" resolves to
	/// "/unity-disk/unity-disk.release.elf". Any other subtarget yields an empty string.
	/// </summary>
	internal static string GetPlayerSubDir(WiiBuildSubtarget subTarget)
	{
		switch (subTarget)
		{
			case WiiBuildSubtarget.DVD:
				return "unity-disk";
			case WiiBuildSubtarget.DVDLibrary:
				return "unity-disk-lib";
			case WiiBuildSubtarget.WiiWare:
				return "unity-wiiware";
			case WiiBuildSubtarget.WiiWareLibrary:
				return "unity-wiiware-lib";
			default:
				return string.Empty;
		}
	}
	
	// Returns RVL_SDK version string or string.Empty on error
	internal static string GetOSVersionFromFile(string file, string libraryDefinition)
	{
		// A read failure is logged and yields an empty string, so callers only need to test for
		// empty.
		byte[] sdkContents;
		try
		{
			sdkContents = File.ReadAllBytes(file);
		}
		catch (Exception e)
		{
			Debug.LogError(e.Message);
			return string.Empty;
		}
		if (sdkContents.Length > 0)
		{
			// Avoid 'stops at first '\0' char' string issue (hacking file as text, which is in fact wrong, but works)
			for (uint i = 0; i < sdkContents.Length; ++i)
			{
				// Only the in-memory copy is altered; the file on disk is not touched.
				if (sdkContents[i] == 0) sdkContents[i] = 1;
			}
			// ASCII decoding turns each byte into exactly one character, so a string index equals
			// a byte offset in the file.
			string text = Encoding.ASCII.GetString(sdkContents);
			int index = text.IndexOf(libraryDefinition);
			if (index != -1)
			{
				// The version is taken as the 20 characters right after the marker. The slice is
				// accepted only if it holds at least three spaces; a slice with two spaces is
				// logged and rejected.
				string version = text.Substring(index + libraryDefinition.Length, 20);
				int spaces = 0;
				for (int i = 0; i < version.Length; ++i)
				{
					if (version[i] == ' ') ++spaces;
				}
				if (spaces >= 3) return version;
				else Debug.LogError("Error while parsing OS version, was looking for '" + libraryDefinition + "' in file '" + file + "'");
			}
			return string.Empty;
		}
		// Reached when the file exists but is empty.
		Debug.LogError("Failed to find " + file + " file\n");
		return string.Empty;
	}

	// Returns true if SDK version are correct, false otherwise.
	internal static bool ValidateSDKVersion(string elfFilePath)
	{
		// The version built into the player ELF is read first, and the installed SDK library is
		// then read with the same marker, so both slices are comparable.
		string versionToVerify = GetOSVersionFromFile(elfFilePath, "RVL_SDK - OS \trelease build:");
		if (versionToVerify == string.Empty)
		{
			// Error message was displayed in GetOSVersionFromFile()
			Debug.LogError("Couldn't locate RVL_SDK version inside " + elfFilePath);
			return false;
		}
		string sdkRootPath = System.Environment.GetEnvironmentVariable("REVOLUTION_SDK_ROOT");
		if (sdkRootPath == null)
		{
			Debug.LogError("Enviroment variable REVOLUTION_SDK_ROOT is not set!");
			return false;
		}
		// Trailing backslashes are trimmed so the appended "/RVL/lib/os.a" does not follow a
		// separator already at the end of the variable.
		sdkRootPath = sdkRootPath.TrimEnd('\\');
		string osaPath = sdkRootPath + @"/RVL/lib/os.a";
		string sdkVersion = GetOSVersionFromFile(osaPath, "RVL_SDK - OS \trelease build:");
		if (sdkVersion == string.Empty)
		{
			// Error message is displayed in GetOSVersionFromFile()
			Debug.LogError("Couldn't locate RVL_SDK version inside " + osaPath);
			return false;
		}
		
		// The two 20-character slices are compared ignoring case; any other difference fails
		// validation.
		if (string.Compare(versionToVerify, sdkVersion, true) != 0)
		{
			Debug.LogError(string.Format("Your RVL_SDK version is incorrect, expected '{0}', but found '{1}'", versionToVerify, sdkVersion));
			return false;
		}
		return true;
	}

	// Delete package folder and recreate it and/or creates whole structure if it's first time
	internal static void CreateDirectoryStructure(string installPath)
	{
		// Package is always deleted and rebuilt, so every build starts from an empty package.
		// CWAutomation is only deleted and recreated for disc development builds. For library
		// builds only Source/Libs is deleted, so the other files under Source survive and are
		// later filled in only if missing.
		FileUtil.DeleteFileOrDirectory(installPath + "/Package");
		if (IsDVDBuild() && isDevelopmentBuild)
		{
			FileUtil.DeleteFileOrDirectory(installPath + "/CWAutomation");
		}
		if (!Directory.Exists(installPath)) Directory.CreateDirectory(installPath);
		// Always create Package directory
		Directory.CreateDirectory(installPath + "/Package");
		if (IsDVDBuild())
		{
			Directory.CreateDirectory(installPath + "/Package/WiiPlayer");
			if (isDevelopmentBuild)
			{
				Directory.CreateDirectory(installPath + "/CWAutomation");
			}
		}
		else
		{
			Directory.CreateDirectory(installPath + "/Package/WiiWarePlayer");
		}
		if (IsLibraryBuild())
		{
			FileUtil.DeleteFileOrDirectory(installPath + "/Source/Libs");
			Directory.CreateDirectory(installPath + "/Source");
		}
	}

	/// <summary>
	/// Any region not listed is logged and falls back to the European folder, so the copy that
	/// follows still finds templates.
	/// </summary>
	internal static string GetStrapReminderSubDir(WiiRegion region)
	{
		switch (region)
		{
			case WiiRegion.Japan:
				return @"/DVD/Strap/jp";
			case WiiRegion.USA:
				return @"/DVD/Strap/us";
			case WiiRegion.Europe:
				return @"/DVD/Strap/eu";
			case WiiRegion.China:
				return @"/DVD/Strap/cn";
			case WiiRegion.Korea:
				return @"/DVD/Strap/kr";
			case WiiRegion.Taiwan:
				return @"/DVD/Strap/tw";
			default:
				UnityEngine.Debug.LogError("Unknown region: " + region.ToString());
				return @"/DVD/Strap/eu";
		}
	}

	/// <summary>
	/// location comes from IndexOf on the ASCII text. A value of 0 is treated like -1, returning
	/// -1. Otherwise up to replaceMax bytes are written, followed by a zero byte. For example,
	/// "Ball" at location 100 fills bytes 100–103 and puts 0 at 104. The target region must
	/// therefore hold replaceMax + 1 bytes.
	/// </summary>
	internal static int ReplaceString(byte[] srcData, int location, string replace, int replaceMax)
	{
		if (location > 0)
		{
			// product name has 32 bytes in wad settings,
			// but chopping it to 32 bytes is somewhat risky as byte encoding can change,
			// however that shouldn't happen
			byte[] productBytes = Encoding.ASCII.GetBytes(replace);
			int copyLength = Math.Min(productBytes.Length, replaceMax);
			for (int i = 0; i < copyLength; ++i)
			{
				srcData[location + i] = productBytes[i];
			}
			srcData[location + copyLength] = 0; // always add extra null character
			return location;
		}
		else
		{
			return -1;
		}
	}

	/// <summary>
	/// For example, 0x1234 becomes 0x3412; masking after the right shift drops the sign bits that a
	/// negative value would carry in.
	/// </summary>
	static short SwapInt16(short v) 
	{
		return (short)(((v & 0xFF) << 8) | ((v >> 8) & 0xFF));
	}

	/// <summary>
	/// Each 16-bit half is swapped and the two halves trade places, so 0x00000001 becomes
	/// 0x01000000. The 0xffff masks keep sign extension of the short results out of the upper half.
	/// </summary>
	static int SwapInt32(int v) 
	{
		return ((SwapInt16((short)v) & 0xffff) << 0x10) | (SwapInt16((short)(v >> 0x10)) & 0xffff);
	}

	/// <summary>
	/// Reads the whole source file, patches three placeholders in memory and writes the result to
	/// dstPath. Any missing placeholder returns false before anything is written, and the source
	/// file is never changed.
	/// </summary>
	internal static bool CopyAndModifyUnityFile(string srcPath, string dstPath, string productName, string variantName)
	{
		byte[] srcData = File.ReadAllBytes(srcPath);
		string source = Encoding.ASCII.GetString(srcData);
		if (ReplaceString(srcData, source.IndexOf("YOUR_PRODUCT_NAME_HERE"), productName, 32) == -1)
		{
			Debug.LogError("Failed to find 'YOUR_PRODUCT_NAME_HERE'");
			return false;
		}

		// For example, variant "release" gives "UnityWii-release r" followed by the editor
		// revision, cut to 32 bytes by ReplaceString.
		string buildTag = string.Format("UnityWii-{0} r{1}",
										variantName,
										UnityEditorInternal.InternalEditorUtility.GetUnityRevision());
		if (ReplaceString(srcData, source.IndexOf("WII_PLAYER_BUILD_TAG_HERE678901"), buildTag, 32) == -1)
		{
			Debug.LogError("Failed to find 'WII_PLAYER_BUILD_TAG_HERE678901'");
			return false;
		}

		// This placeholder is overwritten by the marshalled PlayerData bytes rather than by a
		// string, so the 32-byte size check below is what keeps the write inside it.
		int location = source.IndexOf("WII_PLAYER_DATA12345");
		if (location == -1)
		{
			Debug.LogError("Failed to find 'WII_PLAYER_DATA12345'");
			return false;
		}
		PlayerData data = new PlayerData();
		data.region = (byte)PlayerSettings.Wii.region;
		// Currently not supported via UI
		data.hbmConfirmMessage = 0;
		data.movieMemKB = 1234;
		// Mixed
		data.mixed = 0;
		// Each flag is shifted into its own bit and OR-ed in. For example, Nunchuk plus MotionPlus
		// gives 1 | 8 = 9.
		data.mixed |= (byte)(PlayerSettings.Wii.supportsNunchuk?1:0);
		data.mixed |= (byte)((PlayerSettings.Wii.supportsClassicController?1:0) << 1);
		data.mixed |= (byte)((PlayerSettings.Wii.supportsBalanceBoard?1:0) << 2);
		data.mixed |= (byte)((PlayerSettings.Wii.supportsMotionPlus?1:0) << 3);
		// bits [4] unused
		data.mixed |= (byte)((PlayerSettings.Wii.floatingPointExceptions?1:0) << 5);
		data.mixed |= (byte)((PlayerSettings.Wii.screenCrashDumps?1:0) << 6);
		// bits [7] unused
		data.controllerCount = (byte)PlayerSettings.Wii.controllerCount;
		data.memorySetup0 = 0;
		data.memorySetup1 = 0;
		data.memorySetup2 = 0;
		data.memorySetup3 = 0;
		// Swap bytes if we're running Windows (due to pointer aliasing in WiiPLayerData
		if (Application.platform == RuntimePlatform.WindowsEditor)
		{
			// Only the Int32 fields are swapped; the single-byte fields have no byte order.
			data.movieMemKB = SwapInt32(data.movieMemKB);
			data.memorySetup0 = SwapInt32(data.memorySetup0);
			data.memorySetup1 = SwapInt32(data.memorySetup1);
			data.memorySetup2 = SwapInt32(data.memorySetup2);
			data.memorySetup3 = SwapInt32(data.memorySetup3);
		}
		// The struct is marshalled into unmanaged memory to get its raw bytes. The buffer is freed
		// on both the error path and the success path.
		System.IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(data));
		Marshal.StructureToPtr(data, ptr, true);
		if (Marshal.SizeOf(data) > 32)
		{
			Debug.LogError("PlayerData is too big: " + Marshal.SizeOf(data));
			Marshal.FreeHGlobal(ptr);
			return false;
		}
		// Copies the 24 marshalled bytes over the placeholder at its byte offset in srcData.
		Marshal.Copy(ptr, srcData, location, Marshal.SizeOf(data));
		Marshal.FreeHGlobal(ptr);

		File.WriteAllBytes(dstPath, srcData);
		return true;
	}

	/// <summary>
	/// Builds the WAD settings XML by hand. ElfName depends on the subtarget; for any subtarget
	/// other than the two downloadable ones, the error is logged and the element is left out. The
	/// compress list marks *.dll and *.exe files under Package/Data/ and its subfolders.
	/// </summary>
	static void WriteWADSettings(string path)
	{
		StringBuilder settings = new StringBuilder();
		settings.AppendLine("<WadSettings>");
		settings.AppendLine(string.Format("\t<GameCode>\"{0}\"</GameCode>", PlayerSettings.Wii.gameCode));
		settings.AppendLine(string.Format("\t<CompanyCode>\"{0}\"</CompanyCode>", PlayerSettings.Wii.companyCode));
		settings.AppendLine(string.Format("\t<Version>\"{0}\"</Version>", PlayerSettings.Wii.gameVersion));
		switch (EditorUserBuildSettings.wiiBuildSubtarget)
		{
			case WiiBuildSubtarget.WiiWare:
			settings.AppendLine("\t<ElfName>Package\\WiiWarePlayer\\UnityWii.elf</ElfName>");
			break;
			case WiiBuildSubtarget.WiiWareLibrary:
			settings.AppendLine("\t<ElfName>Package\\WiiWarePlayer\\Unity.elf</ElfName>");
			break;
			default:
			UnityEngine.Debug.LogError("Unknown wii target for building wad settings");
			break;
		}
		settings.AppendLine("\t<CompressFiles>");
		string[] extensions = new string[] { "*.dll", "*.exe" };
		foreach (string extension in extensions)
		{
			settings.AppendLine(string.Format("\t\t<Extension value=\"{0}\" directory=\"{1}\" includeSubdirs=\"{2}\" />",
											  extension, 
											  "Package/Data/", // same as in Wii.cpp
											  "True"));
		}
		settings.AppendLine("\t</CompressFiles>");
		settings.AppendLine("</WadSettings>");
		File.WriteAllText(path, settings.ToString());
	}

	/// <summary>
	/// Keeps any existing copy at the destination, so files a user has edited in the install folder
	/// survive later builds.
	/// </summary>
	internal static void ReplaceFileIfMissing(string srcPath, string dstPath)
	{
		if (!File.Exists(dstPath)) FileUtil.ReplaceFile(srcPath, dstPath);
	}

	/// <summary>
	/// Steps run in order: fill the static fields, check settings consistency, validate the SDK for
	/// library builds, stage files for the disc or downloadable branch, rebuild the install folders
	/// and move the staged output, add library extras, copy StreamingAssets, and for disc builds
	/// write the layout file. An error in the early steps returns before any file is touched.
	/// </summary>
	internal static void PostProcess(BuildTarget target, BuildOptions options, string installPath, string stagingAreaData, string stagingArea, string productName, string playerPackage)
	{
		wiiBuildTools = BuildPipeline.GetBuildToolsDirectory(BuildTarget.Wii);
		moduleName = EditorUserBuildSettings.wiiBuildSubtarget == WiiBuildSubtarget.WiiWareLibrary ? "UnityWiiWare" : "UnityWii";
		moduleExtension = IsLibraryBuild() ? ".a" : ".elf";
		moduleNameExt = moduleName + moduleExtension;
		isDevelopmentBuild = (options & BuildOptions.Development) != 0;
		if (!IsLibraryBuild())
		{
			// A debug level of None counts as non-development. For standalone builds it must agree
			// with the Development build option, or the build stops here.
			bool developmentController = (EditorUserBuildSettings.wiiBuildDebugLevel != WiiBuildDebugLevel.None);
			if (isDevelopmentBuild != developmentController)
			{
				Debug.LogError(string.Format("BuildOptions are inconsistent with EditorUserBuildSettings.wiiDebugLevel, BuildOptions ({0}) and wiiDebugLevel ({1})",
											 isDevelopmentBuild ? "Development" : "NonDevelopment",
											 EditorUserBuildSettings.wiiBuildDebugLevel.ToString()));
				return;
			}
		}

		// verify SDK only when building lib, it's the only case it's linked against 
		if (IsLibraryBuild())
		{
			// Both library subtargets validate against the disc release ELF, whichever library is
			// being built.
			string playerElfPath = playerPackage + "/unity-disk/unity-disk.release.elf";
			if (!ValidateSDKVersion(playerElfPath))
			{
				return;
			}
		}

		if (IsDVDBuild())
		{
			// Development tools are staged here and later copied into CWAutomation for standalone
			// development builds.
			string[] dvdDevelopmentSettingFiles = new string[]{@"/CWAutomation.exe", @"/hio2.dll", @"/Hio2Wrapper.dll"};

			// Copy our staging area to the install location
			if (IsLibraryBuild())
			{
				FileUtil.CopyFileOrDirectory(playerPackage + @"/WiiLibrary/Common", stagingArea + @"/Libs");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/main.cpp", stagingArea + @"/main.cpp");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/Unity.cpp", stagingArea + @"/Unity.cpp");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/Unity.h", stagingArea + @"/Unity.h");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/UnityWiiDVD.mcp", stagingArea + @"/UnityWiiDVD.mcp");
				string playerSubDir = '/' + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget);
				string[] variants = new string[]{"release", "master"};
				// Each of the release and master variants gets its SDK libraries and a patched
				// module. A failed patch returns at once, leaving the staging area partly filled
				// and the install folder untouched.
				foreach (var variant in variants)
				{
					FileUtil.ReplaceFile(playerPackage + playerSubDir + "/ProphecySDK." + variant + ".a", stagingArea + @"/Libs/ProphecySDK." + variant + ".a");
					FileUtil.ReplaceFile(playerPackage + playerSubDir + "/rvlaux-wii." + variant + ".a", stagingArea + @"/Libs/rvlaux-wii." + variant + ".a");
					if (!CopyAndModifyUnityFile(playerPackage + playerSubDir + '/' + playerSubDir + '.' + variant + moduleExtension,
												stagingArea + @"/Libs/" + moduleName + '.' + variant + moduleExtension,
												productName,
												variant)) return;
				}
			}
			else
			{
				// For the DVD subtarget this is "/unity-disk/unity-disk.", to which the variant
				// and extension are appended.
				string playerPathPrefix = "/" + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget) + '/' + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget) + ".";
				
				if (isDevelopmentBuild)
				{
					foreach (string external in dvdDevelopmentSettingFiles)
					{
						FileUtil.CopyFileOrDirectory(playerPackage + "/Common" + external, stagingArea + external);
					}
				}
				string[] variants = new string[]{"debug", "release", "master"};
				// The integer value of wiiBuildDebugLevel indexes this array, so values 0, 1 and 2
				// select debug, release and master; the enum must keep that order.
				string variant = variants[(int)(EditorUserBuildSettings.wiiBuildDebugLevel)];
				FileUtil.CopyFileOrDirectory(playerPackage + playerPathPrefix + variant + ".map", stagingArea + "/" + moduleName + ".map");
				if (!CopyAndModifyUnityFile(playerPackage + playerPathPrefix + variant + moduleExtension, 
											stagingArea + '/' + moduleNameExt,
											productName, 
											variant)) return;
			}
			Directory.CreateDirectory(stagingArea + "/Data/Strap");
			
			string strapReminderPath = playerPackage + GetStrapReminderSubDir(PlayerSettings.Wii.region);
			// Only the top folder for the chosen region is searched. File.Copy does not overwrite,
			// so the staged Strap folder must not already hold these files.
			string[] templatePaths = Directory.GetFiles(strapReminderPath, "*.tpl", SearchOption.TopDirectoryOnly);
			foreach ( string filename in templatePaths )
			{
				File.Copy(filename, stagingArea + "/Data/Strap/" + Path.GetFileName( filename ) );
			}

			FileUtil.CopyFileOrDirectory(playerPackage + "/DVD/run.cmd", stagingArea + "/run.cmd");
			FileUtil.CopyFileOrDirectory(playerPackage + "/DVD/stop.cmd", stagingArea + "/stop.cmd");
			FileUtil.CopyFileOrDirectory(playerPackage + "/Data/Resources/unity default resources", stagingArea + "/Data/Resources/unity default resources");
			FileUtil.CopyFileOrDirectory(playerPackage + "/DVD/hbm/HomeButton2", stagingArea + "/Data/HomeButton2");
			
			// Called only after staging is complete, because it deletes Package. It must run
			// before the moves below, which need Package to exist.
			CreateDirectoryStructure(installPath);

			// Move the newly built Data folder into the package
			FileUtil.MoveFileOrDirectory(stagingArea + "/Data", installPath + "/Package/Data");
			if (IsLibraryBuild())
			{
				FileUtil.CopyFileOrDirectory(stagingArea + "/Libs", installPath + '/' + "Source/Libs");
				ReplaceFileIfMissing(stagingArea + "/main.cpp", installPath + '/' + "Source/main.cpp");
				ReplaceFileIfMissing(stagingArea + "/Unity.cpp", installPath + '/' + "Source/Unity.cpp");
				ReplaceFileIfMissing(stagingArea + "/Unity.h", installPath + '/' + "Source/Unity.h");
				ReplaceFileIfMissing(stagingArea + "/UnityWiiDVD.mcp", installPath + '/' + "UnityWiiDVD.mcp");
			}
			else
			{
				if (isDevelopmentBuild)
				{
					foreach (string external in dvdDevelopmentSettingFiles)
					{
						FileUtil.ReplaceFile(stagingArea+external, installPath + "/CWAutomation" + external);
					}
				}
				FileUtil.ReplaceFile(stagingArea + "/" + moduleName + ".map", installPath + "/Package/" + moduleName + ".map");
				// The minimap is built from the staged map file. Process.Start returns without
				// waiting for the tool to finish.
				Process.Start(wiiBuildTools + "/MiniMapBuilder.exe", string.Format("\"{0}/{2}.map\" \"{1}/Package/{2}.minimap\"", stagingArea, installPath, moduleName));
				FileUtil.ReplaceFile(stagingArea + '/' + moduleNameExt, installPath + '/' + "Package/WiiPlayer/" + moduleNameExt);
			}

			// copy the run.cmd, stop.cmd to the installed project
			FileUtil.ReplaceFile(stagingArea + "/run.cmd", installPath + "/run.cmd");
			FileUtil.ReplaceFile(stagingArea + "/stop.cmd", installPath + "/stop.cmd");
		}
		else
		{
		
			if (IsLibraryBuild())
			{
				FileUtil.CopyFileOrDirectory(playerPackage + "/WiiLibrary/Common", stagingArea + @"/Libs");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/main.cpp", stagingArea + @"/main.cpp");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/Unity.cpp", stagingArea + @"/Unity.cpp");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/Unity.h", stagingArea + @"/Unity.h");
				FileUtil.ReplaceFile(playerPackage + @"/WiiLibrary/UnityWiiWare.mcp", stagingArea + @"/UnityWiiWare.mcp");
				string playerSubDir = '/' + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget);
				string[] variants = new string[]{"release", "master"};
				foreach (var variant in variants)
				{
					FileUtil.ReplaceFile(playerPackage + playerSubDir + "/ProphecySDK." + variant + ".a", stagingArea + @"/Libs/ProphecySDK." + variant + ".a");
					FileUtil.ReplaceFile(playerPackage + playerSubDir + "/rvlaux-wiiware." + variant + ".a", stagingArea + @"/Libs/rvlaux-wiiware." + variant + ".a");
					if (!CopyAndModifyUnityFile(playerPackage + playerSubDir + '/' + playerSubDir + '.' + variant + moduleExtension,
												stagingArea + @"/Libs/" + moduleName + '.' + variant + moduleExtension,
												productName,
												variant)) return;
				}
			}
			else
			{
				// Same naming scheme as the disc branch, with the downloadable subfolder name.
				string playerPathPrefix = '/' + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget) + '/' + GetPlayerSubDir(EditorUserBuildSettings.wiiBuildSubtarget) + '.';
				string[] variants = new string[]{"debug", "release", "master"};
				string variant = variants[(int)(EditorUserBuildSettings.wiiBuildDebugLevel)];
				if (!CopyAndModifyUnityFile(playerPackage + playerPathPrefix + variant + moduleExtension, 
											stagingArea + "/" + moduleNameExt, 
											productName, 
											variant)) return;
				FileUtil.CopyFileOrDirectory(playerPackage + playerPathPrefix + variant + ".map", stagingArea + "/" + moduleName + ".map");
			}
			
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/runNMenu.cmd", stagingArea + "/runNMenu.cmd");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/runWad.cmd", stagingArea + "/runWad.cmd");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/stop.cmd", stagingArea + "/stop.cmd");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/WadBuilderCS.exe", stagingArea + "/WadBuilderCS.exe");
			FileUtil.CopyFileOrDirectory(playerPackage + "/Data/Resources/unity default resources", stagingArea + "/Data/Resources/unity default resources");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/hbm/shared", stagingArea + "/shared");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/Strap/StrapImage.arc", stagingArea + "/shared/StrapImage.arc");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/Viewer", stagingArea + "/Viewer");

			Directory.CreateDirectory(stagingArea + "/Data/hbm");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/hbm/network.csv", stagingArea + "/Data/hbm/network.csv");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/hbm/home.csv", stagingArea + "/Data/hbm/home.csv");
			FileUtil.CopyFileOrDirectory(playerPackage + "/WiiWare/hbm/HomeButtonSe.arc", stagingArea + "/Data/hbm/HomeButtonSe.arc");
			// The same template is copied once per language file name the region uses; Taiwan
			// reuses the Chinese name. File.Copy does not overwrite, so these names must be absent
			// from the staging area.
			switch (PlayerSettings.Wii.region)
			{
				case WiiRegion.Japan:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageJpn.tpl");
					break;
				case WiiRegion.USA:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageEng.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageSpa.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageFra.tpl");
					break;
				case WiiRegion.Europe:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageEng.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageSpa.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageIta.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageNed.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageFra.tpl");
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageGer.tpl");
					break;
				case WiiRegion.China:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageChn.tpl");
					break;
				case WiiRegion.Korea:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageKor.tpl");
					break;
				case WiiRegion.Taiwan:
					File.Copy(playerPackage + "/WiiWare/hbm/manualPage.tpl", stagingArea + "/Data/hbm/manualPageChn.tpl");
					break;
				default:
					UnityEngine.Debug.LogError("Unknown region: " + PlayerSettings.Wii.region.ToString());
					break;
			}

			// Runs after all downloadable files are staged, for the same reason as in the disc
			// branch.
			CreateDirectoryStructure(installPath);

			// copy the run.cmd, stop.cmd to the installed project
			FileUtil.ReplaceFile(stagingArea + "/runNMenu.cmd", installPath + "/runNMenu.cmd");
			FileUtil.ReplaceFile(stagingArea + "/runWad.cmd", installPath + "/runWad.cmd");
			FileUtil.ReplaceFile(stagingArea + "/stop.cmd", installPath + "/stop.cmd");
			FileUtil.ReplaceFile(stagingArea + "/WadBuilderCS.exe", installPath + "/WadBuilderCS.exe");
			WriteWADSettings(installPath + "/wadSettings.xml");

			// Move the newly built Data folder into the package
			FileUtil.MoveFileOrDirectory(stagingArea + "/Viewer", installPath + "/Package/Viewer");
			FileUtil.MoveFileOrDirectory(stagingArea + "/shared", installPath + "/Package/Shared");
			FileUtil.MoveFileOrDirectory(stagingArea + "/Data", installPath + "/Package/Data");
			
			if (IsLibraryBuild())
			{
				FileUtil.CopyFileOrDirectory(stagingArea + "/Libs", installPath + "/Source/Libs");
				ReplaceFileIfMissing(stagingArea + "/main.cpp", installPath + "/Source/main.cpp");
				ReplaceFileIfMissing(stagingArea + "/Unity.cpp", installPath + "/Source/Unity.cpp");
				ReplaceFileIfMissing(stagingArea + "/Unity.h", installPath + "/Source/Unity.h");
				ReplaceFileIfMissing(stagingArea + "/UnityWiiWare.mcp", installPath + "/UnityWiiWare.mcp");
			}
			else
			{
				FileUtil.ReplaceFile(stagingArea+"/" + moduleName + ".map", installPath + "/Package/" + moduleName + ".map");
				// The downloadable minimap goes into Package/Data, whereas the disc minimap goes
				// straight into Package.
				Process.Start(wiiBuildTools + "/MiniMapBuilder.exe", string.Format("\"{0}/{2}.map\" \"{1}/Package/Data/{2}.minimap\"", stagingArea, installPath, moduleName));
				FileUtil.ReplaceFile(stagingArea + "/" + moduleNameExt, installPath + "/Package/WiiWarePlayer/" + moduleNameExt);
			}
		}
		// Library builds get the map tool only if it is missing. PostLinker.bat is rewritten on
		// every build with the disc or downloadable post-link steps.
		if (IsLibraryBuild())
		{
			ReplaceFileIfMissing(wiiBuildTools + "/MiniMapBuilder.exe", installPath + "/MiniMapBuilder.exe");
			StringBuilder postLinker = new StringBuilder();
			postLinker.AppendLine(@"%NDEV%\bin\setndenv.exe DvdRoot ""%~dp0Package""");
			if (IsDVDBuild())
			{
				postLinker.AppendLine(@"MiniMapBuilder.exe Package\WiiPlayer\UnityWii.map Package\UnityWii.minimap");
			}
			else
			{
				postLinker.AppendLine(@"MiniMapBuilder.exe Package\WiiWarePlayer\Unity.map Package\UnityWii.minimap");
				postLinker.AppendLine(@"WadBuilderCS.exe");
			}
			File.WriteAllText(installPath + "/PostLinker.bat", postLinker.ToString());
			if (!IsDVDBuild())
			{
				StringBuilder loading = new StringBuilder();
				loading.AppendLine("@echo off");
				loading.AppendLine("echo Run this if you want to load UnityWiiWare.mcp");
				loading.AppendLine("echo When project is loaded, go Debugger->RemoteDebugging->EditConnection");
				loading.AppendLine("echo In Load Script field enter wadrun.bat UnityWii.wad");
				loading.AppendLine("echo Don't forget to restore this field to 'ndrun.bat $F $P' when you switch to DVD title debugging");
				loading.AppendLine("pause");
				loading.AppendLine("@echo on");
				loading.AppendLine("SET PATH=%PATH%;%REVOLUTION_SDK_ROOT%\\x86\\bin\\");
				loading.AppendLine("UnityWiiWare.mcp");
				File.WriteAllText(installPath + "/SetupEnvVarsLoadProject.cmd", loading.ToString());
			}
		}
		// The relative path is resolved against the process working directory. The copy runs after
		// Data has moved into Package, so the assets land inside the packaged Data folder.
		if (Directory.Exists("Assets/StreamingAssets"))
		{
			FileUtil.CopyDirectoryRecursiveForPostprocess("Assets/StreamingAssets", installPath + "/Package/Data/StreamingAssets", true);
		}
		// Generated last so the layout also lists the StreamingAssets files copied just above.
		if (IsDVDBuild())
		{
			File.WriteAllText(installPath + '/' + moduleName + ".ddf", GenerateDdfContent(installPath + "/Package/Data",
																					 productName, moduleName));
		}
	}

	/// <summary>
	/// For example, index 3 and "Data/a.bin" give 3="Data/a.bin",-3.
	/// </summary>
	private static string FormatDdfEntry(int fileIndex, string filepath)
	{
		return fileIndex.ToString() + "=\"" + filepath + "\"," + (-fileIndex).ToString();
	}
	
	/// <summary>
	/// For example, "C:/p/Package/Data/x/y.bin" under root "C:/p/Package/Data" gives "x/y.bin". A
	/// path outside the root is returned unchanged. Both arguments must use the same separators for
	/// the prefix test to match.
	/// </summary>
	private static string MakeRelative(string filepath, string rootpath)
	{
		if (filepath.StartsWith(rootpath) && filepath.Length >= rootpath.Length)
		{
			string result = filepath.Substring(rootpath.Length);
			
			if (result.Length > 0)
			{
				if (result[0] == '/' || result[0] == Path.DirectorySeparatorChar)
					return result.Substring(1);
			}
			
			return result;
		}
		
		return filepath;
	}
	
	/// <summary>
	/// Writes fixed Input, Output, DiskID, BB2 and LbaAlign sections from settings and constants,
	/// then a Layout section with one numbered entry per file found under dvdDataFolder.
	/// </summary>
	private static string GenerateDdfContent(string dvdDataFolder, string productName, string moduleName)
	{
		string text = string.Empty;
		text += "[Input]\n";
		text += "DvdRoot=\"$(UNITY_WII_PROJECT)\"\n";
		text += "LDRFileName=\"$(REVOLUTION_SDK_ROOT)/RVL/boot/apploader.img\"\n";
		text += "BI2FileName=\"$(REVOLUTION_SDK_ROOT)/x86/bin/bi2.bin\"\n";
		text += "RVLSysFileName=\"$(REVOLUTION_SDK_ROOT)/x86/bin/rvl.bin\"\n";
		text += "BootFileName=\"$(UNITY_WII_PROJECT)/WiiPlayer/" + moduleName + ".dol\"\n";
		text += "\n";
		text += "[Output]\n";
		text += "LayoutFileName=\"$(UNITY_WII_PROJECT)/WiiPlayer/" + moduleName + ".dlf\"\n";
		text += "SystemFileName=\"$(UNITY_WII_PROJECT)/WiiPlayer/" + moduleName + ".dsf\"\n";
		text += "FsInfoFileName=\"$(UNITY_WII_PROJECT)/WiiPlayer/" + moduleName + ".dif\"\n";
		text += "ConfigFileName=\"$(UNITY_WII_PROJECT)/WiiPlayer/" + moduleName + ".rcf\"\n";
		text += "\n";
		string diskNumber = "0";
		string gameVersion = "0";
		string totalDisk = "1";
		text += "[DiskID]\n";
		text += "GameName=" + PlayerSettings.Wii.gameCode + "\n";
		text += "Company=" + PlayerSettings.Wii.companyCode + "\n";
		text += "DiskNumber=" + diskNumber + "\n";
		text += "GameVersion=" + gameVersion + "\n";
		text += "DiskInfo=\"" + productName + "\"\n";
		text += "TotalDisk=" + totalDisk + "\n";
		text += "\n";
		string fstMaxLength = "0";
		string fstEndAddress = "0x80400000";
		string fstuserEnd = "0x100000000";
		text += "[BB2]\n";
		text += "FSTMaxLength=" + fstMaxLength + "\n";
		text += "FSTEndAddress=" + fstEndAddress + "\n";
		text += "FSTuserEnd=" + fstuserEnd + "\n";
		text += "\n";
		text += "[LbaAlign]\n";
		text += "1=\"*.adp\",0x8000\n";
		text += "1=\"*.wav\",0x8000\n";
		text += "1=\"*.pcm\",0x8000\n";
		text += "1=\"*.dat\",0x8000\n";
		text += "1=\"*.hvqm\",0x8000\n";
		text += "\n";
		text += "[Layout]\n";
		// Skipped log files do not consume an index, so entries stay numbered 1, 2, 3 with no
		// gaps.
		int fileIndex = 1;
		string[] files = Directory.GetFiles(dvdDataFolder,"*", SearchOption.AllDirectories);
		foreach (string filepath in files)
		{
			if (filepath.EndsWith("-log.txt"))
				continue;
			
			// dvdDataFolder is built with forward slashes, so normalizing here lets MakeRelative
			// strip the prefix on Windows paths.
			string filepathWithFwdSlashes = filepath.Replace('\\', '/');
			
			text += FormatDdfEntry(fileIndex, "Data/" + MakeRelative(filepathWithFwdSlashes, dvdDataFolder)) + "\n";
			fileIndex++;
		}
		text += "\n";
		return text;
	}
}
