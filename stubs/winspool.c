/*
 * Stand-in for the Windows print spooler (winspool.drv), which does not exist off Windows.
 * It holds only the four functions that SearchMonitor calls. The spooler's ports and printers
 * are read from the text file named by WINSPOOL_DATA, one entry a line, tab-separated:
 *	port	NAME	MONITOR
 *	printer	NAME	PORT
 * Without that file every call fails, as when the spooler isn't running.
 */
#include <errno.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND		2
#define ERROR_INSUFFICIENT_BUFFER	122
#define ERROR_INVALID_PRINTER_NAME	1801

typedef struct
{
	char *pPortName;
	char *pMonitorName;
	char *pDescription;
	unsigned int fPortType;
	unsigned int Reserved;
} PORT_INFO_2;

typedef struct
{
	char *pServerName;
	char *pPrinterName;
	char *pShareName;
	char *pPortName;
	char *pDriverName;
	char *pComment;
	char *pLocation;
	void *pDevMode;
	char *pSepFile;
	char *pPrintProcessor;
	char *pDatatype;
	char *pParameters;
	void *pSecurityDescriptor;
	unsigned int Attributes;
	unsigned int Priority;
	unsigned int DefaultPriority;
	unsigned int StartTime;
	unsigned int UntilTime;
	unsigned int Status;
	unsigned int cJobs;
	unsigned int AveragePPM;
} PRINTER_INFO_2;

// 次の kind の行を読み、NAME と3つ目の欄を返す (0: ファイルの終わり)
static int NextEntry(FILE *f, const char *kind, char **name, char **other)
{
	static char line[4096];

	while (fgets(line, sizeof line, f) != NULL)
	{
		char *k = strtok(line, "\t\r\n");
		*name = strtok(NULL, "\t\r\n");
		*other = strtok(NULL, "\t\r\n");
		if (k != NULL && *name != NULL && *other != NULL && strcmp(k, kind) == 0)
		{
			return 1;
		}
	}
	return 0;
}

static FILE *OpenData(void)
{
	const char *path = getenv("WINSPOOL_DATA");
	FILE *f = path != NULL ? fopen(path, "r") : NULL;

	if (f == NULL)
	{
		errno = ERROR_FILE_NOT_FOUND;
	}
	return f;
}

// kind の行を size バイトの構造体の配列にし、その後に文字列を置く
static int EnumEntries(const char *kind, size_t size, size_t nameAt, size_t otherAt,
	char *pBuf, unsigned int cbBuf, unsigned int *pcbNeeded, unsigned int *pcReturned)
{
	FILE *f = OpenData();
	char *name, *other;
	size_t count = 0, needed = 0;

	if (f == NULL)
	{
		return 0;
	}
	while (NextEntry(f, kind, &name, &other))
	{
		count++;
		needed += size + strlen(name) + strlen(other) + 2;
	}
	*pcbNeeded = (unsigned int)needed;
	if (pBuf == NULL || needed > cbBuf)
	{
		fclose(f);
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}

	char *entry = pBuf, *text = pBuf + count * size;
	memset(pBuf, 0, count * size);
	rewind(f);
	while (NextEntry(f, kind, &name, &other))
	{
		*(char **)(entry + nameAt) = strcpy(text, name);
		text += strlen(name) + 1;
		*(char **)(entry + otherAt) = strcpy(text, other);
		text += strlen(other) + 1;
		entry += size;
	}
	fclose(f);
	*pcReturned = (unsigned int)count;
	return 1;
}

int EnumPorts(const char *pName, int Level, char *pPorts, unsigned int cbBuf, unsigned int *pcbNeeded, unsigned int *pcReturned)
{
	return EnumEntries("port", sizeof(PORT_INFO_2), offsetof(PORT_INFO_2, pPortName), offsetof(PORT_INFO_2, pMonitorName),
		pPorts, cbBuf, pcbNeeded, pcReturned);
}

int EnumPrinters(int Flags, const char *Name, unsigned int Level, char *pPrinterEnum, unsigned int cbBuf, unsigned int *pcbNeeded, unsigned int *pcReturned)
{
	return EnumEntries("printer", sizeof(PRINTER_INFO_2), offsetof(PRINTER_INFO_2, pPrinterName), offsetof(PRINTER_INFO_2, pPortName),
		pPrinterEnum, cbBuf, pcbNeeded, pcReturned);
}

// ファイルにあるプリンタ名なら開ける
int OpenPrinter(const char *pPrinterName, void **phPrinter, void *pDefault)
{
	FILE *f = OpenData();
	char *name, *port;

	while (f != NULL && NextEntry(f, "printer", &name, &port))
	{
		if (strcmp(name, pPrinterName) == 0)
		{
			fclose(f);
			*phPrinter = (void *)1;
			return 1;
		}
	}
	if (f != NULL)
	{
		fclose(f);
	}
	errno = ERROR_INVALID_PRINTER_NAME;
	return 0;
}

int ClosePrinter(void *hPrinter)
{
	return 1;
}
