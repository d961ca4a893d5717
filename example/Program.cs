// The start: does the Unity editor's part of a Wii build and no more, then hands on to PostProcessWiiPlayer.
// dotnet run --project example -- <Data folder> <install folder> <product name> [name=value ...]
// The current folder stands for the Unity project.
using System;
using System.IO;
using System.Reflection;
using UnityEditor;

class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 3)
		{
			Console.Error.WriteLine("usage: <Data folder> <install folder> <product name> [name=value ...]");
			return 1;
		}
		BuildOptions options = BuildOptions.None;
		for (int i = 3; i < args.Length; ++i)
		{
			// Split with a limit of 2 keeps any later '=' inside the value, so "name=a=b" sets
			// name to "a=b".
			string[] setting = args[i].Split('=', 2);
			if (setting[0] == "options")
			{
				// Enum.Parse takes a flag name such as "Development", or several names separated
				// by commas.
				options = (BuildOptions)Enum.Parse(typeof(BuildOptions), setting[1]);
				continue;
			}
			// The name is looked up among the build settings first, then among the Wii player
			// settings.
			FieldInfo field = typeof(EditorUserBuildSettings).GetField(setting[0]) ?? typeof(PlayerSettings.Wii).GetField(setting[0]);
			if (field == null || setting.Length < 2)
			{
				Console.Error.WriteLine(string.Format("Unknown setting: {0}", args[i]));
				return 1;
			}
			// Enum fields take a member name; other fields go through Convert.ChangeType, so a
			// bool needs "true" or "false" and an int must fit.
			field.SetValue(null, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, setting[1]) : Convert.ChangeType(setting[1], field.FieldType));
		}

		// The editor's build leaves the game's data, with its Resources folder, in the staging area
		string stagingArea = "Temp/StagingArea";
		// Clearing first keeps files from an earlier run out of the new staging area.
		FileUtil.DeleteFileOrDirectory(stagingArea);
		FileUtil.CopyFileOrDirectory(args[0], stagingArea + "/Data");
		Directory.CreateDirectory(stagingArea + "/Data/Resources");

		string playerPackage = Path.Combine(AppContext.BaseDirectory, "WiiPlayer");
		PostProcessWiiPlayer.PostProcess(BuildTarget.Wii, options, args[1], stagingArea + "/Data", stagingArea, args[2], playerPackage);
		return 0;
	}
}
