/* Stand-in for the phone's toolhelp.dll: a snapshot lists the running programs of the file
 * programs (see phone.h) as 564-byte process entries. */
#include "phone.h"

#define ENTRY_SIZE 564
#define PROCESS_ID_OFFSET 8
#define EXE_FILE_OFFSET 36
#define MAX_PATH 260

void *CreateToolhelp32Snapshot(unsigned int flags, unsigned int processId)
{
	return calloc(1, sizeof(int));
}

/* Fills the entry of the snapshot's next program: its process id and its file name in UTF-16
 * (ASCII names only). Returns 0 past the last program. */
static int next_entry(int *next, unsigned char *entry)
{
	char exe[1024], title[1024];
	unsigned int processId = *next + 1;
	int i;
	if (!phone_program(*next, exe, title, sizeof exe))
		return 0;
	memset(entry + 4, 0, ENTRY_SIZE - 4);
	memcpy(entry + PROCESS_ID_OFFSET, &processId, sizeof processId);
	for (i = 0; exe[i] != '\0' && i < MAX_PATH - 1; i++)
		entry[EXE_FILE_OFFSET + 2 * i] = (unsigned char)exe[i];
	(*next)++;
	return 1;
}

int Process32First(void *snapshot, unsigned char *entry)
{
	*(int *)snapshot = 0;
	return next_entry(snapshot, entry);
}

int Process32Next(void *snapshot, unsigned char *entry)
{
	return next_entry(snapshot, entry);
}

int CloseToolhelp32Snapshot(void *snapshot)
{
	free(snapshot);
	return 1;
}
