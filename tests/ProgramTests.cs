/*
 * Runs the program against the phone's state files and polls them until the expected values
 * appear. Three tests start it as a separate process through Phone.Start, and one makes frmMain in
 * this process and calls its pass by reflection while power notifications written to the state
 * folder reach the form. Each wait goes through Phone.WaitFor, which fails after 15 seconds.
 */
using System;

using System.Diagnostics;

using System.IO;

using Xunit;

namespace GLightRunner.Tests
{
	/// <summary>
	/// The program as it runs: started as a process, or its form made in this process, against the
	/// phone's stand-in. A raw light reading of 100 gives level 8, one of 20 gives level 4.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void StartedWithTheDefaultSettingsTheLevelFollowsTheLight()
		{
			using (Phone phone = new Phone())
			{
				phone.Set("light", 100);
				phone.Start(File.ReadAllText(Path.Combine(Phone.ProgramFolder, "default-settings.xml")));
				// A raw 100 is 363 lumens, inside "301,400", the ninth table entry, so level 8;
				// both levels must match before the wait ends.
				Phone.WaitFor(() => phone.Get("battery_level") == 8 && phone.Get("power_level") == 8);
				phone.Set("light", 20);
				Phone.WaitFor(() => phone.Get("battery_level") == 4 && phone.Get("power_level") == 4);
			}
		}

		[Fact]
		public void ReloadMarkerReadsTheSettingsAgain()
		{
			using (Phone phone = new Phone())
			{
				phone.Set("battery_level", 1);
				phone.Set("light", 20);
				phone.Start(Phone.Settings());
				Phone.WaitFor(() => phone.Get("battery_level") == 4);
				// Splitting "41,80" puts 72.6 lumens (raw 20) inside "51,120", the sixth entry, so
				// the level should become 5.
				File.WriteAllText(Path.Combine(phone.Folder, "settings.xml"), Phone.Settings(values: Phone.Table.Replace("41,80|81,120", "41,50|51,120")));
				phone.Set("reload", "");
				// The marker's removal shows the program handled it.
				Phone.WaitFor(() => phone.Has("reload") == false && phone.Get("battery_level") == 5);
			}
		}

		[Fact]
		public void CloseMarkerClosesTheWindowAndEndsTheProgramAfterATickWithoutAPassWhileDisabled()
		{
			using (Phone phone = new Phone())
			{
				phone.Set("battery_level", 1);
				phone.Set("light", 20);
				phone.Set("close", "");
				// The close marker exists before start, so the program must find it on a tick;
				// with passes disabled, battery_level staying at 1 despite a light reading worth
				// level 4 shows no pass ran.
				Process program = phone.Start(Phone.Settings(enabled: false));
				Assert.True(program.WaitForExit(15000));
				Assert.Equal(0, program.ExitCode);
				Assert.False(phone.Has("close"));
				Assert.Equal(1, phone.Get("battery_level"));
			}
		}

		[Fact]
		public void PowerNotificationsPauseAndResumeThePasses()
		{
			using (Phone phone = new Phone())
			{
				string log = Path.Combine(Phone.ProgramFolder, "debug.log");
				// The log is deleted so the exact comparison at the end sees only this test's
				// lines.
				File.Delete(log);
				File.WriteAllText(Path.Combine(Phone.ProgramFolder, "settings.xml"), Phone.Settings(debug: true));
				frmMain form = new frmMain();
				try
				{
					// Resetting CurrentValue makes the first pass pick a level as at power-on.
					Phone.Field("CurrentValue", -1);
					phone.Set("light", 100);
					Phone.Call("LSensor_BrightnessChanged");
					Assert.Equal(8, phone.Get("battery_level"));

					phone.Set("power_notify", "0x00100000");
					Phone.WaitFor(() => (bool)Phone.Field("IsIdle"));
					// 36.3 lumens gives level 3, yet it lies in the range of 4 widened downward.
					phone.Set("light", 10);
					Phone.Call("LSensor_BrightnessChanged");
					Assert.Equal(8, phone.Get("battery_level"));

					// Power-on reads back the level set meanwhile and runs a pass at once.
					phone.Set("battery_level", 4);
					phone.Set("power_notify", "0x00010000");
					Phone.WaitFor(() => (int)Phone.Field("CurrentValue") == 4);
					Assert.Equal(4, phone.Get("battery_level"));

					phone.Set("power_notify", 77);
					Phone.WaitFor(() => File.ReadAllText(log).Contains("Unknown: 77"));
					// Carriage returns are stripped because WriteLine may end lines with \r\n.
					Assert.Equal("Start\nPowerIdle -> Idle: True\nPowerOn -> Idle: False\nUnknown: 77\n", File.ReadAllText(log).Replace("\r", ""));
				}
				finally
				{
					form.Dispose();
				}
			}
		}
	}
}
