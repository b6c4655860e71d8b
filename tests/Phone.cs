using System;

using System.Diagnostics;

using System.IO;

using System.Reflection;

using System.Threading;

using Xunit;

// The tests share frmMain's static state and the program's folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GLightRunner.Tests
{
	/// <summary>
	/// The phone stand-in's state files for one test, in a folder of its own. Tests that run the
	/// program in this process reach frmMain's private members by reflection; Start runs a copy of
	/// the program in that folder.
	/// </summary>
	public class Phone : IDisposable
	{
		public static readonly string ProgramFolder = Path.GetDirectoryName(typeof(Phone).Assembly.Location);
		public const string Table = "-1,-1|0,1|2,20|21,40|41,80|81,120|121,200|201,300|301,400|401,600|601,1000";
		public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private Process Running = null;

		public Phone()
		{
			Directory.CreateDirectory(Folder);
			Environment.SetEnvironmentVariable("PHONE_STATE_DIR", Folder);
		}

		public static string Settings(string values = Table, bool debug = false, int interval = 100, bool enabled = true, string names = "", string levels = "")
		{
			return "<Settings><Values>" + values + "</Values><Debug>" + debug + "</Debug><UpdateInterval>" + interval
				+ "</UpdateInterval><Enabled>" + enabled + "</Enabled><ExceptionNames>" + names
				+ "</ExceptionNames><ExceptionLevels>" + levels + "</ExceptionLevels></Settings>";
		}

		public void Set(string name, object value)
		{
			File.WriteAllText(Path.Combine(Folder, name), value + "\n");
		}

		/// <summary>
		/// A value, or -1 while its file is missing or being written.
		/// </summary>
		public int Get(string name)
		{
			int value;
			string path = Path.Combine(Folder, name);
			return File.Exists(path) && int.TryParse(File.ReadAllText(path), out value) ? value : -1;
		}

		public bool Has(string name)
		{
			return File.Exists(Path.Combine(Folder, name));
		}

		/// <summary>
		/// Writes settings.xml beside the program in this process and reads it with LoadOptions; the
		/// current level is forgotten, as at power-on.
		/// </summary>
		public static void Load(string settings)
		{
			File.WriteAllText(Path.Combine(ProgramFolder, "settings.xml"), settings);
			Call("LoadOptions");
			Field("CurrentValue", -1);
			Field("IsIdle", false);
		}

		public static object Field(string name)
		{
			return typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		public static void Field(string name, object value)
		{
			typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}

		public static void Call(string name)
		{
			typeof(frmMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		/// <summary>
		/// Starts a copy of the program, with the given settings.xml, in the state folder.
		/// </summary>
		public Process Start(string settings)
		{
			foreach (string file in new string[] { "GLightRunner.exe", "libcoredll.so", "libtoolhelp.so", "libHTCUtil.so", "libHTCSensorSDK.so" })
				File.Copy(Path.Combine(ProgramFolder, file), Path.Combine(Folder, file));
			File.WriteAllText(Path.Combine(Folder, "settings.xml"), settings);
			ProcessStartInfo info = new ProcessStartInfo("mono", "GLightRunner.exe");
			info.WorkingDirectory = Folder;
			info.UseShellExecute = false;
			Running = Process.Start(info);
			return Running;
		}

		public static void WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(15);
			while (condition() == false && DateTime.Now < end)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		public void Dispose()
		{
			if (Running != null && Running.HasExited == false)
			{
				Running.Kill();
				Running.WaitForExit();
			}
			Directory.Delete(Folder, true);
		}
	}
}
