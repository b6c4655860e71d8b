/* Stand-in for the phone's HTCUtil.dll: the backlight levels for battery and external power, and
 * the backlight's minimum and maximum level, kept in the files battery_level, power_level,
 * min_level and max_level (see phone.h). */
#include "phone.h"

int HTCUtilGetOnBatteryBrightnessLevel(int *pValue)
{
	*pValue = phone_read("battery_level", 5);
	return 0;
}

int HTCUtilSetOnBatteryBrightnessLevel(int *pValue)
{
	phone_write_int("battery_level", *pValue);
	return 0;
}

int HTCUtilGetOnPowerBrightnessLevel(int *pValue)
{
	*pValue = phone_read("power_level", 5);
	return 0;
}

int HTCUtilSetOnPowerBrightnessLevel(int *pValue)
{
	phone_write_int("power_level", *pValue);
	return 0;
}

int HTCUtilGetBacklightMinBrightness(int *pValue)
{
	*pValue = phone_read("min_level", 1);
	return 0;
}

int HTCUtilGetBacklightMaxBrightness(int *pValue)
{
	*pValue = phone_read("max_level", 10);
	return 0;
}
