/* Stand-in for the phone's coredll.dll, with only the entry points that frmMain calls. Its state is
 * kept in plain files (see phone.h):
 *   acline             1 while external power is connected
 *   power_notify       a pending power notification's flags value, handed over once
 *   power_requirement  "BKL1: 0" while the backlight is held at D0
 *   idle_resets        the count of SystemIdleTimerReset calls
 *   programs           the running programs, the first in the foreground
 * The rest (the message queue, ShowWindow and process handles) only returns success. */
#include "phone.h"

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define INFINITE -1
#define PBT_TRANSITION 1

void *CreateMsgQueue(const char *name, void *options)
{
	return (void *)1;
}

void *RequestPowerNotifications(void *msgQueue, unsigned int flags)
{
	return (void *)1;
}

int StopPowerNotifications(void *handle)
{
	return 1;
}

int CloseMsgQueue(void *msgQueue)
{
	return 1;
}

/* Waits up to wait ms for a pending power notification, looking every 10 ms. */
unsigned int WaitForSingleObject(void *handle, int wait)
{
	int waited = 0;
	while (phone_read("power_notify", 0) == 0)
	{
		if (wait != INFINITE && waited >= wait)
			return WAIT_TIMEOUT;
		usleep(10000);
		waited += 10;
	}
	return WAIT_OBJECT_0;
}

/* Hands the pending notification over as a power broadcast: message, flags at offset 4, length. */
int ReadMsgQueue(void *msgQueue, unsigned char *buffer, unsigned int bufferSize, unsigned int *read, int timeout, unsigned int *flags)
{
	unsigned int message[3] = { PBT_TRANSITION, 0, 0 };
	if (WaitForSingleObject(msgQueue, timeout) != WAIT_OBJECT_0 || bufferSize < sizeof message)
		return 0;
	message[1] = (unsigned int)phone_read("power_notify", 0);
	phone_remove("power_notify");
	memcpy(buffer, message, sizeof message);
	*read = sizeof message;
	*flags = 0;
	return 1;
}

int ShowWindow(void *hwnd, int cmdShow)
{
	return 1;
}

void *SetPowerRequirement(const char *device, int state, unsigned int deviceFlags, void *systemState, unsigned long long stateFlags)
{
	char text[256];
	snprintf(text, sizeof text, "%s %d\n", device, state);
	phone_write("power_requirement", text);
	return (void *)1;
}

int ReleasePowerRequirement(void *handle)
{
	phone_remove("power_requirement");
	return 0;
}

void SystemIdleTimerReset(void)
{
	phone_write_int("idle_resets", phone_read("idle_resets", 0) + 1);
}

/* Only the first byte, ACLineStatus, is filled: 1 online, 0 offline. */
int GetSystemPowerStatusEx2(unsigned char *status, int length, int update)
{
	memset(status, 0, length);
	status[0] = (unsigned char)phone_read("acline", 0);
	return length;
}

void *GetForegroundWindow(void)
{
	char exe[1024], title[1024];
	return phone_program(0, exe, title, sizeof exe) ? (void *)1 : NULL;
}

unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *processId)
{
	char exe[1024], title[1024];
	int index = (int)(long)hwnd - 1;
	*processId = index >= 0 && phone_program(index, exe, title, sizeof exe) ? (unsigned int)index + 1 : 0;
	return *processId;
}

void *FindWindow(void *windowClass, const char *windowTitle)
{
	char exe[1024], title[1024];
	int index;
	for (index = 0; phone_program(index, exe, title, sizeof exe); index++)
	{
		if (strcmp(title, windowTitle) == 0)
			return (void *)(long)(index + 1);
	}
	return NULL;
}

void *OpenProcess(unsigned int access, int inherit, unsigned int processId)
{
	return (void *)1;
}

int CloseHandle(void *handle)
{
	return 1;
}
