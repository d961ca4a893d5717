// Stand-in for the Unity editor's UnityEditor API: only the members that
// src/Editor/Mono/BuildDataPostprocessor.cs calls, doing the real work with System.IO.
using System;
using System.IO;

namespace UnityEditor
{
	public enum BuildTarget
	{
		Wii
	}

	[Flags]
	public enum BuildOptions
	{
		None = 0,
		Development = 1
	}

	public enum WiiBuildSubtarget
	{
		DVD,
		DVDLibrary,
		WiiWare,
		WiiWareLibrary
	}

	// The value indexes the player variants { "debug", "release", "master" }
	public enum WiiBuildDebugLevel
	{
		Debug = 0,
		Release = 1,
		None = 2
	}

	public enum WiiRegion
	{
		Japan,
		USA,
		Europe,
		China,
		Korea,
		Taiwan
	}

	public static class EditorUserBuildSettings
	{
		public static WiiBuildSubtarget wiiBuildSubtarget;
		public static WiiBuildDebugLevel wiiBuildDebugLevel = WiiBuildDebugLevel.None;
	}

	public static class PlayerSettings
	{
		public static class Wii
		{
			public static WiiRegion region;
			public static bool supportsNunchuk;
			public static bool supportsClassicController;
			public static bool supportsBalanceBoard;
			public static bool supportsMotionPlus;
			public static bool floatingPointExceptions;
			public static bool screenCrashDumps;
			public static int controllerCount;
			public static string gameCode;
			public static string companyCode;
			public static string gameVersion;
		}
	}

	public static class BuildPipeline
	{
		// The BuildTools folder beside the built assembly
		public static string GetBuildToolsDirectory(BuildTarget target)
		{
			// This stub ignores target and always returns BuildTools beside the stub assembly,
			// whereas Unity's folder depends on the platform's player package.
			return Path.Combine(Path.GetDirectoryName(typeof(BuildPipeline).Assembly.Location), "BuildTools");
		}
	}

	public static class FileUtil
	{
		public static void DeleteFileOrDirectory(string path)
		{
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else if (File.Exists(path)) File.Delete(path);
		}

		public static void CopyFileOrDirectory(string from, string to)
		{
			CopyDirectoryRecursiveForPostprocess(from, to, false);
		}

		public static void ReplaceFile(string src, string dst)
		{
			DeleteFileOrDirectory(dst);
			CopyFileOrDirectory(src, dst);
		}

		public static void MoveFileOrDirectory(string from, string to)
		{
			CopyFileOrDirectory(from, to);
			DeleteFileOrDirectory(from);
		}

		// Copies a file, or a folder with all it holds
		public static void CopyDirectoryRecursiveForPostprocess(string from, string to, bool overwrite)
		{
			if (File.Exists(from))
			{
				File.Copy(from, to, overwrite);
				return;
			}
			string[] entries = Directory.GetFileSystemEntries(from);
			Directory.CreateDirectory(to);
			foreach (string entry in entries)
			{
				CopyDirectoryRecursiveForPostprocess(entry, Path.Combine(to, Path.GetFileName(entry)), overwrite);
			}
		}
	}
}

namespace UnityEditorInternal
{
	public static class InternalEditorUtility
	{
		// The stand-in editor's revision number
		public static int GetUnityRevision()
		{
			// This stub always gives 1, unlike Unity, which gives the running editor's revision;
			// AssertPlayer's expected build tag therefore ends in r1.
			return 1;
		}
	}
}
