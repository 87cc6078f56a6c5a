/* Stand-in for Windows' netapi32 (NetUseAdd, NetUseDel), for UNCAccess under Mono on Linux.
   Built by start.sh and test.sh into libNetApi32.so, which Mono loads for DllImport("NetApi32.dll").
   A "share" is a folder of this machine ('\' read as '/'); connecting remembers it, disconnecting
   forgets it. No network connection and no account check is made. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_BAD_NET_NAME 67
#define NERR_UseNotFound 2250

typedef struct {
	uint16_t *ui2_local, *ui2_remote, *ui2_password;
	uint32_t ui2_status, ui2_asg_type, ui2_refcount, ui2_usecount;
	uint16_t *ui2_username, *ui2_domainname;
} USE_INFO_2;

static char *connected[64];

/* UTF-16 to UTF-8 (BMP only), with '\' turned into '/'. */
static char *to_path(const uint16_t *s)
{
	size_t n = 0, i = 0;
	while (s && s[n]) n++;
	char *p = malloc(n * 3 + 1), *o = p;
	for (; i < n; i++) {
		uint16_t c = s[i] == '\\' ? '/' : s[i];
		if (c < 0x80) *o++ = (char)c;
		else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return p;
}

/* The slot that holds path (a free one for NULL), or -1. */
static int find(const char *path)
{
	for (int i = 0; i < 64; i++)
		if (path ? connected[i] && strcmp(connected[i], path) == 0 : !connected[i]) return i;
	return -1;
}

/* A path already connected stays one connection, as a second use of the same share does. */
uint32_t NetUseAdd(const uint16_t *server, uint32_t level, USE_INFO_2 *buf, uint32_t *parm_err)
{
	struct stat st;
	char *path = to_path(buf->ui2_remote);
	int slot = find(path);
	if (parm_err) *parm_err = 0;
	if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode) || (slot < 0 && (slot = find(NULL)) < 0)) {
		free(path);
		return ERROR_BAD_NET_NAME;
	}
	if (connected[slot]) free(path);
	else connected[slot] = path;
	return 0;
}

uint32_t NetUseDel(const uint16_t *server, const uint16_t *use_name, uint32_t force)
{
	char *path = to_path(use_name);
	int slot = find(path);
	free(path);
	if (slot < 0) return NERR_UseNotFound;
	free(connected[slot]);
	connected[slot] = NULL;
	return 0;
}
