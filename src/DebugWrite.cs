using System;

namespace GLightRunner
{
	/// <summary>
	/// While Debug is true, each message is appended as a line to debug.log beside the program.
	/// </summary>
	public class DebugWrite
	{
		public static bool Debug = false;

		public static void WriteString(string Message)
		{
			if (Debug == false)
				return;
			System.IO.StreamWriter writer = System.IO.File.AppendText(frmMain.StartupPath + "\\debug.log");
			writer.WriteLine(Message);
			writer.Close();
		}
	}
}
