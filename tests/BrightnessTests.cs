using System;

using System.IO;

using Xunit;

namespace GLightRunner.Tests
{
	/// <summary>
	/// The brightness pass, LSensor_BrightnessChanged, run in this process against the phone's
	/// stand-in. The stand-in's backlight runs from level 1 to 10; a raw light reading r is
	/// r * 3.63 lumens.
	/// </summary>
	public class BrightnessTests
	{
		[Fact]
		public void PassPicksTheLevelFromTheTableAndKeepsItInTheWidenedRange()
		{
			using (Phone phone = new Phone())
			{
				Phone.Load(Phone.Settings());
				phone.Set("battery_level", 1);
				phone.Set("light", 20);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(4, phone.Get("battery_level"));
				Assert.Equal(4, phone.Get("power_level"));

				// 36.3 lumens lies below "41,80" but above 41 less 20%.
				phone.Set("light", 10);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(4, phone.Get("battery_level"));

				phone.Set("light", 8);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(3, phone.Get("battery_level"));
				Assert.Equal(3, phone.Get("power_level"));
			}
		}

		[Fact]
		public void LevelsMissingFromAShortTableAreNeverPicked()
		{
			using (Phone phone = new Phone())
			{
				Phone.Load(Phone.Settings(values: "-1,-1|0,1|2,20"));
				phone.Set("battery_level", 5);
				// 363 lumens is in no listed range, so the level stays.
				phone.Set("light", 100);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(5, Phone.Field("CurrentValue"));
				Assert.False(phone.Has("power_level"));

				phone.Set("light", 2);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(2, phone.Get("battery_level"));
			}
		}

		[Fact]
		public void OnExternalPowerTheUnknownLevelIsReadFromThePowerSetting()
		{
			using (Phone phone = new Phone())
			{
				Phone.Load(Phone.Settings());
				phone.Set("acline", 1);
				phone.Set("battery_level", 2);
				phone.Set("power_level", 7);
				// 181.5 lumens is in the range of level 6 and in that of 7 widened downward.
				phone.Set("light", 50);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(7, Phone.Field("CurrentValue"));
				Assert.Equal(7, phone.Get("power_level"));
				Assert.Equal(2, phone.Get("battery_level"));
			}
		}

		[Fact]
		public void ProgramByFileNameRaisesTheLevelAndHoldsTheBacklightWhileInTheForeground()
		{
			using (Phone phone = new Phone())
			{
				Phone.Load(Phone.Settings(names: "other.exe|nav.exe", levels: "3|ai2"));
				phone.Set("programs", "nav.exe|Navigation\nshell.exe|Desktop");
				// 471.9 lumens gives level 9; raised by 2 and clamped to the maximum, 10.
				phone.Set("light", 130);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(10, phone.Get("battery_level"));
				Assert.Equal(10, phone.Get("power_level"));
				Assert.Equal("BKL1: 0", File.ReadAllText(Path.Combine(phone.Folder, "power_requirement")).Trim());
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(2, phone.Get("idle_resets"));

				phone.Set("programs", "shell.exe|Desktop\nnav.exe|Navigation");
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(9, phone.Get("battery_level"));
				Assert.False(phone.Has("power_requirement"));
			}
		}

		[Theory]
		[InlineData("7", 7)]
		[InlineData("d2", 2)]
		public void ProgramByWindowTitleSetsOrLowersTheLevel(string code, int level)
		{
			using (Phone phone = new Phone())
			{
				Phone.Load(Phone.Settings(names: "Navigation", levels: code));
				phone.Set("programs", "nav.exe|Navigation");
				phone.Set("battery_level", 1);
				phone.Set("light", 20);
				Phone.Call("LSensor_BrightnessChanged");
				Assert.Equal(level, phone.Get("battery_level"));
				Assert.Equal(level, phone.Get("power_level"));
				Assert.False(phone.Has("power_requirement"));
			}
		}
	}
}
