// Stand-in for the Unity editor's UnityEngine API: only the members that
// src/Editor/Mono/BuildDataPostprocessor.cs calls.
using System;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		WindowsEditor
	}

	public static class Application
	{
		// Wii builds are made in the Windows editor; the player data is then byte-swapped for the Wii
		public static RuntimePlatform platform
		{
			// Fixed here; Unity reports the running platform.
			get { return RuntimePlatform.WindowsEditor; }
		}
	}

	public static class Debug
	{
		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}
	}
}
