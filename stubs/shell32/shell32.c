/* Stand-in for Windows' shell32.dll SHChangeNotify (tells Explorer of a shell change): appends the event id
   and flags, and item1 when the flags say it is a path (SHCNF_PATHA/PATHW), to $SHCHANGENOTIFY_LOG (else stderr).
   Build: gcc -shared -fPIC -o bin/libshell32.so shell32.c; Mono finds it through LD_LIBRARY_PATH. */
#include <stdio.h>
#include <stdlib.h>

void SHChangeNotify(int wEventId, unsigned uFlags, const void *dwItem1, const void *dwItem2)
{
	const char *path = getenv("SHCHANGENOTIFY_LOG");
	FILE *f = path ? fopen(path, "a") : stderr;
	if (!f) return;
	fprintf(f, "SHChangeNotify 0x%08X 0x%04X", wEventId, uFlags);
	if ((uFlags & 0xFF) == 1 && dwItem1) fprintf(f, " %s", (const char *)dwItem1);
	if ((uFlags & 0xFF) == 5 && dwItem1) { fputc(' ', f); for (const unsigned short *w = dwItem1; *w; w++) fputc(*w < 128 ? *w : '?', f); }
	fputc('\n', f);
	if (f != stderr) fclose(f);
}
