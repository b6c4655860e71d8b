/*
 * Checks how LoadOptions turns settings.xml into frmMain's static fields and what it writes to the
 * registry, reading the results by reflection.
 */
using System;

using Microsoft.Win32;

using Xunit;

namespace GLightRunner.Tests
{
	/// <summary>
	/// LoadOptions, run in this process on a settings.xml beside the program.
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void SettingsBesideTheProgramAreRead()
		{
			Phone.Load(Phone.Settings(values: "-1,-1|0,50|51,1000", debug: true, interval: 500, enabled: false, names: "nav.exe||Maps", levels: "7||a"));
			string[] Between = (string[])Phone.Field("Between");
			// The three listed ranges fill the first entries, and the rest of the eleven are
			// padded with "-1,-1".
			Assert.Equal(new string[] { "-1,-1", "0,50", "51,1000", "-1,-1", "-1,-1", "-1,-1", "-1,-1", "-1,-1", "-1,-1", "-1,-1", "-1,-1" }, Between);
			Assert.True(DebugWrite.Debug);
			Assert.Equal(500, Phone.Field("UpdateInterval"));
			Assert.Equal(false, Phone.Field("isEnabled"));
			// An empty segment between the bars comes back as null, not an empty string, in both
			// lists.
			Assert.Equal(new string[] { "nav.exe", null, "Maps" }, (string[])Phone.Field("ExceptionNames"));
			Assert.Equal(new string[] { "7", null, "a" }, (string[])Phone.Field("ExceptionLevels"));
		}

		[Fact]
		public void SystemLightDetectionIsSwitchedOffOnlyWhileEnabled()
		{
			string key = "HKEY_CURRENT_USER\\ControlPanel\\BackLight";
			Registry.SetValue(key, "LightDetectOn", 1);
			Phone.Load(Phone.Settings(enabled: false));
			// Disabled, LoadOptions leaves LightDetectOn as it was set; enabled, it writes 0.
			Assert.Equal(1, Registry.GetValue(key, "LightDetectOn", null));
			Phone.Load(Phone.Settings(enabled: true));
			Assert.Equal(0, Registry.GetValue(key, "LightDetectOn", null));
		}
	}
}
