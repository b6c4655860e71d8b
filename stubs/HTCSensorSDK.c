/* Stand-in for the phone's HTCSensorSDK.dll: the light sensor (type 2) gives the raw luminance
 * kept in the file light (see phone.h). */
#include "phone.h"

#define LIGHT_SENSOR 2

struct light_data
{
	int type;
	unsigned char luminance;
};

void *HTCSensorOpen(int sensor)
{
	return sensor == LIGHT_SENSOR ? (void *)LIGHT_SENSOR : NULL;
}

int HTCSensorGetDataOutput(void *handle, struct light_data *data)
{
	if (handle != (void *)LIGHT_SENSOR)
		return 0;
	data->type = 3;
	data->luminance = (unsigned char)phone_read("light", 0);
	return 1;
}

int HTCSensorClose(void *handle)
{
	return 1;
}
