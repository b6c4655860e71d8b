/* Stand-in for the phone's state, shared by the C stand-ins for its DLLs (coredll.c, toolhelp.c,
 * HTCUtil.c, HTCSensorSDK.c). Each value is a plain text file in the folder that PHONE_STATE_DIR
 * names, or in the current folder when it is unset, so that a run can set the input and read the
 * result. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static char *phone_path(const char *name, char *path, size_t size)
{
	const char *dir = getenv("PHONE_STATE_DIR");
	snprintf(path, size, "%s/%s", dir != NULL && *dir != '\0' ? dir : ".", name);
	return path;
}

/* A missing or unreadable file gives the missing value. Hex values such as 0x00100000 are read too. */
static int phone_read(const char *name, int missing)
{
	char path[4096];
	int value = missing;
	FILE *file = fopen(phone_path(name, path, sizeof path), "r");
	if (file != NULL)
	{
		if (fscanf(file, "%i", &value) != 1)
			value = missing;
		fclose(file);
	}
	return value;
}

static void phone_write(const char *name, const char *text)
{
	char path[4096];
	FILE *file = fopen(phone_path(name, path, sizeof path), "w");
	if (file != NULL)
	{
		fputs(text, file);
		fclose(file);
	}
}

static void phone_write_int(const char *name, int value)
{
	char text[32];
	snprintf(text, sizeof text, "%d\n", value);
	phone_write(name, text);
}

static void phone_remove(const char *name)
{
	char path[4096];
	remove(phone_path(name, path, sizeof path));
}

/* The running programs: line index of the file "programs", "file name|window title". The first line
 * is the program in the foreground. Its window handle and process id are both index + 1. */
static int phone_program(int index, char *exe, char *title, size_t size)
{
	char path[4096], line[1024];
	int found = 0;
	FILE *file = fopen(phone_path("programs", path, sizeof path), "r");
	if (file == NULL)
		return 0;
	while (fgets(line, sizeof line, file) != NULL)
	{
		char *bar = strchr(line, '|');
		line[strcspn(line, "\r\n")] = '\0';
		if (bar == NULL || index-- > 0)
			continue;
		*bar = '\0';
		snprintf(exe, size, "%s", line);
		snprintf(title, size, "%s", bar + 1);
		found = 1;
		break;
	}
	fclose(file);
	return found;
}
