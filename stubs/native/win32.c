/* Stand-in for the Windows DLLs RenviRel Lite imports (bcrypt, crypt32, kernel32, user32, gdi32,
 * shcore, shell32, advapi32, wtsapi32, userenv, sas), mapped to this one library by the dllmaps in
 * App.config. AES-GCM and per-user data protection are real (OpenSSL libcrypto); the window, DPI,
 * icon, service and session calls give the plain answers of a 96-DPI desktop with no native
 * windows, no service manager and no Windows logon sessions. */
#define _POSIX_C_SOURCE 200809L /* O_CLOEXEC, link */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/crypto.h>

typedef int32_t NTSTATUS;
typedef int32_t BOOL;
#define STATUS_SUCCESS 0
#define STATUS_NOT_FOUND ((NTSTATUS)0xC0000225)
#define STATUS_INVALID_PARAMETER ((NTSTATUS)0xC000000D)
#define STATUS_INVALID_HANDLE ((NTSTATUS)0xC0000008)
#define STATUS_NOT_SUPPORTED ((NTSTATUS)0xC00000BB)
#define STATUS_BUFFER_TOO_SMALL ((NTSTATUS)0xC0000023)
#define STATUS_AUTH_TAG_MISMATCH ((NTSTATUS)0xC000A002)
#define STATUS_NO_MEMORY ((NTSTATUS)0xC0000017)

/* CharSet.Unicode strings arrive as UTF-16; the names compared here are plain ASCII. */
static int wide_is(const uint16_t *s, const char *ascii)
{
	if (!s) return 0;
	for (; *ascii; s++, ascii++) if (*s != (uint16_t)(unsigned char)*ascii) return 0;
	return *s == 0;
}

/* ---- bcrypt: AES in GCM mode only, which is all AesGcmNative opens. ---- */
#define ALG_MAGIC 0x41455341u /* "AESA" */
#define KEY_MAGIC 0x4145534bu /* "AESK" */
struct alg { uint32_t magic; int gcm; };
struct key { uint32_t magic; int length; unsigned char secret[32]; };
/* Field for field BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO, as AesGcmNative lays it out. */
struct auth_info {
	uint32_t cbSize, dwInfoVersion;
	unsigned char *pbNonce; uint32_t cbNonce;
	unsigned char *pbAuthData; uint32_t cbAuthData;
	unsigned char *pbTag; uint32_t cbTag;
	unsigned char *pbMacContext; uint32_t cbMacContext;
	uint32_t cbAAD; uint64_t cbData; uint32_t dwFlags;
};

NTSTATUS BCryptOpenAlgorithmProvider(void **algorithm, const uint16_t *id, const uint16_t *implementation, uint32_t flags)
{
	(void)flags;
	if (!algorithm) return STATUS_INVALID_PARAMETER;
	*algorithm = NULL;
	if (!wide_is(id, "AES") || implementation) return STATUS_NOT_FOUND;
	struct alg *a = calloc(1, sizeof *a);
	if (!a) return STATUS_NO_MEMORY;
	a->magic = ALG_MAGIC;
	*algorithm = a;
	return STATUS_SUCCESS;
}

NTSTATUS BCryptSetProperty(void *object, const uint16_t *property, const uint16_t *input, uint32_t size, uint32_t flags)
{
	struct alg *a = object;
	(void)size; (void)flags;
	if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
	if (!wide_is(property, "ChainingMode")) return STATUS_NOT_SUPPORTED;
	if (!wide_is(input, "ChainingModeGCM")) return STATUS_NOT_SUPPORTED;
	a->gcm = 1;
	return STATUS_SUCCESS;
}

NTSTATUS BCryptGenerateSymmetricKey(void *algorithm, void **key, void *object, uint32_t objectSize, const unsigned char *secret, uint32_t secretSize, uint32_t flags)
{
	struct alg *a = algorithm;
	(void)object; (void)objectSize; (void)flags;
	if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
	if (!key || !secret || (secretSize != 16 && secretSize != 24 && secretSize != 32)) return STATUS_INVALID_PARAMETER;
	if (!a->gcm) return STATUS_NOT_SUPPORTED;
	struct key *k = calloc(1, sizeof *k);
	if (!k) return STATUS_NO_MEMORY;
	k->magic = KEY_MAGIC; k->length = (int)secretSize;
	memcpy(k->secret, secret, secretSize);
	*key = k;
	return STATUS_SUCCESS;
}

static const EVP_CIPHER *gcm_for(int length)
{
	return length == 16 ? EVP_aes_128_gcm() : length == 24 ? EVP_aes_192_gcm() : EVP_aes_256_gcm();
}

/* One-shot GCM; the chained calls of CNG (dwFlags in the info) are not needed by the callers. */
static NTSTATUS gcm(int encrypt, void *handle, const unsigned char *input, uint32_t inputSize, struct auth_info *info,
	unsigned char *output, uint32_t outputSize, uint32_t *result)
{
	struct key *k = handle;
	if (!k || k->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
	if (!info || info->dwFlags || !info->pbNonce || !info->cbNonce || !info->pbTag || info->cbTag < 12 || info->cbTag > 16
		|| (inputSize && (!input || !output)) || (info->cbAuthData && !info->pbAuthData))
		return STATUS_INVALID_PARAMETER;
	if (outputSize < inputSize) return STATUS_BUFFER_TOO_SMALL;
	EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
	if (!ctx) return STATUS_NO_MEMORY;
	int n = 0, ok = EVP_CipherInit_ex(ctx, gcm_for(k->length), NULL, NULL, NULL, encrypt)
		&& EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, (int)info->cbNonce, NULL)
		&& EVP_CipherInit_ex(ctx, NULL, NULL, k->secret, info->pbNonce, encrypt)
		&& (!info->cbAuthData || EVP_CipherUpdate(ctx, NULL, &n, info->pbAuthData, (int)info->cbAuthData))
		&& (!inputSize || EVP_CipherUpdate(ctx, output, &n, input, (int)inputSize))
		&& (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, (int)info->cbTag, info->pbTag));
	unsigned char last[16]; /* GCM writes nothing at the end; the buffer only satisfies the call */
	NTSTATUS status = ok ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
	if (ok && EVP_CipherFinal_ex(ctx, last, &n) != 1) status = encrypt ? STATUS_INVALID_PARAMETER : STATUS_AUTH_TAG_MISMATCH;
	if (status == STATUS_SUCCESS && encrypt && !EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, (int)info->cbTag, info->pbTag)) status = STATUS_INVALID_PARAMETER;
	/* A failed check leaves no unauthenticated plaintext behind. */
	if (status != STATUS_SUCCESS && output) OPENSSL_cleanse(output, inputSize);
	EVP_CIPHER_CTX_free(ctx);
	if (status == STATUS_SUCCESS && result) *result = inputSize;
	return status;
}

NTSTATUS BCryptEncrypt(void *key, const unsigned char *input, uint32_t inputSize, struct auth_info *info, unsigned char *iv, uint32_t ivSize,
	unsigned char *output, uint32_t outputSize, uint32_t *result, uint32_t flags)
{
	(void)iv; (void)ivSize; (void)flags;
	return gcm(1, key, input, inputSize, info, output, outputSize, result);
}

NTSTATUS BCryptDecrypt(void *key, const unsigned char *input, uint32_t inputSize, struct auth_info *info, unsigned char *iv, uint32_t ivSize,
	unsigned char *output, uint32_t outputSize, uint32_t *result, uint32_t flags)
{
	(void)iv; (void)ivSize; (void)flags;
	return gcm(0, key, input, inputSize, info, output, outputSize, result);
}

NTSTATUS BCryptDestroyKey(void *key)
{
	struct key *k = key;
	if (!k || k->magic != KEY_MAGIC) return STATUS_INVALID_HANDLE;
	OPENSSL_cleanse(k, sizeof *k);
	free(k);
	return STATUS_SUCCESS;
}

NTSTATUS BCryptCloseAlgorithmProvider(void *algorithm, uint32_t flags)
{
	struct alg *a = algorithm;
	(void)flags;
	if (!a || a->magic != ALG_MAGIC) return STATUS_INVALID_HANDLE;
	a->magic = 0;
	free(a);
	return STATUS_SUCCESS;
}

/* ---- crypt32 + kernel32!LocalFree: DPAPI for the current user. The user's secret is a random
 * AES-256 key in a file only that user can read; a blob is "RDP1" || nonce(12) || data || tag(16),
 * with the optional entropy as associated data so that it must match on the way back. ---- */
typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;
#define BLOB_MAGIC "RDP1"
#define BLOB_OVERHEAD (4 + 12 + 16)

static int user_key(unsigned char key[32])
{
	const char *home = getenv("HOME");
	struct passwd *pw;
	if ((!home || !*home) && (pw = getpwuid(getuid()))) home = pw->pw_dir;
	if (!home) { errno = ENOENT; return 0; }
	char path[4096];
	if (snprintf(path, sizeof path, "%s/.renvirel-dpapi.key", home) >= (int)sizeof path) { errno = ENAMETOOLONG; return 0; }
	for (int attempt = 0; attempt < 2; attempt++) {
		int fd = open(path, O_RDONLY | O_CLOEXEC);
		if (fd >= 0) {
			struct stat st;
			ssize_t n = fstat(fd, &st) == 0 && st.st_uid == getuid() && !(st.st_mode & 077) ? read(fd, key, 32) : -1;
			close(fd);
			if (n == 32) return 1;
			errno = EACCES; /* someone else's, readable by others, or short: refuse it rather than trust it */
			return 0;
		}
		if (errno != ENOENT) return 0;
		/* O_EXCL: when two processes race, the loser reads the winner's key. The key is written
		 * to a private temporary name and linked into place so no one reads a half-written file. */
		char temp[4200];
		snprintf(temp, sizeof temp, "%s.%ld.tmp", path, (long)getpid());
		fd = open(temp, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0600);
		if (fd < 0) return 0;
		int ok = RAND_bytes(key, 32) == 1 && write(fd, key, 32) == 32 && fsync(fd) == 0;
		close(fd);
		if (ok && link(temp, path) == 0) { unlink(temp); return 1; }
		unlink(temp);
		if (!ok) { errno = EIO; return 0; }
		if (errno != EEXIST) return 0;
	}
	return 0;
}

static BOOL protect(int encrypt, const DATA_BLOB *in, const DATA_BLOB *entropy, DATA_BLOB *out)
{
	unsigned char key[32];
	if (!in || !out || (in->cbData && !in->pbData)) { errno = EINVAL; return 0; }
	out->cbData = 0; out->pbData = NULL;
	if (!encrypt && (in->cbData < BLOB_OVERHEAD || memcmp(in->pbData, BLOB_MAGIC, 4))) { errno = EBADMSG; return 0; }
	if (!user_key(key)) return 0;
	uint32_t size = encrypt ? in->cbData + BLOB_OVERHEAD : in->cbData - BLOB_OVERHEAD;
	unsigned char *buffer = malloc(size ? size : 1);
	if (!buffer) { OPENSSL_cleanse(key, 32); errno = ENOMEM; return 0; }
	struct key k = { KEY_MAGIC, 32, {0} };
	memcpy(k.secret, key, 32);
	OPENSSL_cleanse(key, 32);
	unsigned char nonce[12], tag[16];
	struct auth_info info = { sizeof info, 1, nonce, 12, entropy ? entropy->pbData : NULL, entropy ? entropy->cbData : 0, tag, 16, NULL, 0, 0, 0, 0 };
	NTSTATUS status;
	uint32_t done;
	if (encrypt) {
		if (RAND_bytes(nonce, 12) != 1) { status = STATUS_INVALID_PARAMETER; }
		else status = gcm(1, &k, in->pbData, in->cbData, &info, buffer + 16, size - 16 - 16, &done);
		memcpy(buffer, BLOB_MAGIC, 4); memcpy(buffer + 4, nonce, 12); memcpy(buffer + size - 16, tag, 16);
	} else {
		memcpy(nonce, in->pbData + 4, 12); memcpy(tag, in->pbData + in->cbData - 16, 16);
		status = gcm(0, &k, in->pbData + 16, size, &info, buffer, size, &done);
	}
	OPENSSL_cleanse(&k, sizeof k);
	if (status != STATUS_SUCCESS) { OPENSSL_cleanse(buffer, size); free(buffer); errno = EBADMSG; return 0; }
	out->cbData = size; out->pbData = buffer;
	return 1;
}

BOOL CryptProtectData(DATA_BLOB *in, const uint16_t *description, DATA_BLOB *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
	(void)description; (void)reserved; (void)prompt; (void)flags;
	return protect(1, in, entropy, out);
}

BOOL CryptUnprotectData(DATA_BLOB *in, uint16_t **description, DATA_BLOB *entropy, void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
	(void)reserved; (void)prompt; (void)flags;
	if (description) *description = NULL; /* the description is not kept in the blob */
	return protect(0, in, entropy, out);
}

void *LocalFree(void *memory) { free(memory); return NULL; }

/* ---- user32, shcore, gdi32, shell32: one 96-DPI screen, no native window tricks. ---- */
BOOL SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
int32_t SetProcessDpiAwareness(int32_t awareness) { (void)awareness; return 0; }
BOOL SetProcessDPIAware(void) { return 1; }
uint32_t GetDpiForWindow(void *window) { (void)window; return 96; }
void *MonitorFromRect(void *rect, uint32_t flags) { (void)rect; (void)flags; return NULL; }
int32_t GetDpiForMonitor(void *monitor, int32_t type, uint32_t *x, uint32_t *y) { (void)monitor; (void)type; if (x) *x = 96; if (y) *y = 96; return 0; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int32_t message, intptr_t wParam, intptr_t lParam) { (void)window; (void)message; (void)wParam; (void)lParam; return 0; }
void *CopyImage(void *image, uint32_t type, int32_t width, int32_t height, uint32_t flags) { (void)image; (void)type; (void)width; (void)height; (void)flags; return NULL; }
BOOL DestroyCursor(void *cursor) { (void)cursor; return 1; }
BOOL DestroyIcon(void *icon) { (void)icon; return 1; }
BOOL GetIconInfo(void *cursor, void *info) { (void)cursor; (void)info; return 0; }
/* SM_CXCURSOR / SM_CYCURSOR are 32 at 96 DPI; nothing else is asked for. */
int32_t GetSystemMetricsForDpi(int32_t metric, uint32_t dpi) { return metric == 13 || metric == 14 ? (int32_t)(32 * dpi / 96) : 0; }
int32_t GetObjectW(void *object, int32_t size, void *buffer) { (void)object; (void)size; (void)buffer; return 0; }
BOOL DeleteObject(void *object) { (void)object; return 1; }
BOOL UpdateLayeredWindow(void *window, void *dc, void *point, void *size, void *source, void *origin, int32_t key, void *blend, int32_t flags)
{ (void)window; (void)dc; (void)point; (void)size; (void)source; (void)origin; (void)key; (void)blend; (void)flags; return 1; }
BOOL SetWindowPos(void *window, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, int32_t flags)
{ (void)window; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 1; }
void *GetDC(void *window) { (void)window; return NULL; }
int32_t ReleaseDC(void *window, void *dc) { (void)window; (void)dc; return 1; }
void *CreateCompatibleDC(void *dc) { (void)dc; return NULL; }
void *SelectObject(void *dc, void *object) { (void)dc; (void)object; return NULL; }
BOOL DeleteDC(void *dc) { (void)dc; return 1; }
void *CreateRectRgn(int32_t left, int32_t top, int32_t right, int32_t bottom) { (void)left; (void)top; (void)right; (void)bottom; return NULL; }
int32_t SetWindowRgn(void *window, void *region, BOOL redraw) { (void)window; (void)region; (void)redraw; return 1; }
intptr_t SetWindowLongPtrW(void *window, int32_t index, intptr_t value) { (void)window; (void)index; (void)value; return 0; }
/* The same name gives the same id in every process, inside Windows' registered range 0xC000-0xFFFF. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
	uint32_t hash = 2166136261u;
	if (!name || !*name) { errno = EINVAL; return 0; }
	for (; *name; name++) hash = (hash ^ *name) * 16777619u;
	return 0xC000 + hash % 0x4000;
}
/* Mono's windows are X11 windows, so there is no native top-level window to enumerate or post to. */
BOOL EnumWindows(void *callback, intptr_t parameter) { (void)callback; (void)parameter; return 1; }
int32_t GetWindowThreadProcessId(void *window, int32_t *pid) { (void)window; if (pid) *pid = 0; return 0; }
BOOL PostMessageW(void *window, int32_t message, intptr_t wParam, intptr_t lParam) { (void)window; (void)message; (void)wParam; (void)lParam; errno = EINVAL; return 0; }
/* No shell icons: the caller falls back to the application icon. */
uintptr_t SHGetFileInfo(const uint16_t *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{ (void)path; (void)attributes; (void)flags; if (info) memset(info, 0, size); return 0; }

/* ---- advapi32: there is no service control manager here. Mono looks the CharSet.Unicode
 * imports up by their plain names first, so they are exported without the W. ---- */
#define ERROR_CALL_NOT_IMPLEMENTED 120
void *OpenSCManager(const uint16_t *machine, const uint16_t *database, uint32_t access) { (void)machine; (void)database; (void)access; errno = ERROR_CALL_NOT_IMPLEMENTED; return NULL; }
void *OpenService(void *manager, const uint16_t *name, uint32_t access) { (void)manager; (void)name; (void)access; errno = ERROR_CALL_NOT_IMPLEMENTED; return NULL; }
void *CreateService(void *manager, const uint16_t *name, const uint16_t *display, uint32_t access, uint32_t type, uint32_t start, uint32_t error,
	const uint16_t *binary, const uint16_t *group, void *tag, const uint16_t *dependencies, const uint16_t *account, const uint16_t *password)
{ (void)manager; (void)name; (void)display; (void)access; (void)type; (void)start; (void)error; (void)binary; (void)group; (void)tag; (void)dependencies; (void)account; (void)password; errno = ERROR_CALL_NOT_IMPLEMENTED; return NULL; }
BOOL ChangeServiceConfig(void *service, uint32_t type, uint32_t start, uint32_t error, const uint16_t *binary, const uint16_t *group, void *tag,
	const uint16_t *dependencies, const uint16_t *account, const uint16_t *password, const uint16_t *display)
{ (void)service; (void)type; (void)start; (void)error; (void)binary; (void)group; (void)tag; (void)dependencies; (void)account; (void)password; (void)display; errno = ERROR_CALL_NOT_IMPLEMENTED; return 0; }
BOOL DeleteService(void *service) { (void)service; errno = ERROR_CALL_NOT_IMPLEMENTED; return 0; }
BOOL CloseServiceHandle(void *handle) { (void)handle; return 1; }

/* ---- wtsapi32, userenv, the token half of advapi32, kernel32 handles: no Windows logon sessions
 * here, so the machine-wide launcher finds no signed-in user and starts nothing. ---- */
#define ERROR_NO_TOKEN 1008
#define WAIT_FAILED 0xFFFFFFFFu
BOOL WTSEnumerateSessions(void *server, int32_t reserved, int32_t version, void **info, int32_t *count)
{ (void)server; (void)reserved; (void)version; if (info) *info = NULL; if (count) *count = 0; return 1; }
void WTSFreeMemory(void *memory) { free(memory); }
BOOL WTSQueryUserToken(int32_t session, void **token) { (void)session; if (token) *token = NULL; errno = ERROR_NO_TOKEN; return 0; }
BOOL DuplicateTokenEx(void *token, uint32_t access, void *attributes, int32_t level, int32_t type, void **duplicate)
{ (void)token; (void)access; (void)attributes; (void)level; (void)type; if (duplicate) *duplicate = NULL; errno = ERROR_NO_TOKEN; return 0; }
BOOL CreateProcessAsUserW(void *token, const uint16_t *application, uint16_t *command, void *processAttributes, void *threadAttributes, BOOL inherit,
	uint32_t flags, void *environment, const uint16_t *directory, void *startup, void *process)
{ (void)token; (void)application; (void)command; (void)processAttributes; (void)threadAttributes; (void)inherit; (void)flags; (void)environment; (void)directory; (void)startup; (void)process; errno = ERROR_NO_TOKEN; return 0; }
BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit) { (void)token; (void)inherit; if (environment) *environment = NULL; errno = ERROR_NO_TOKEN; return 0; }
BOOL DestroyEnvironmentBlock(void *environment) { (void)environment; return 1; }
uint32_t WaitForSingleObject(void *handle, int32_t milliseconds) { (void)handle; (void)milliseconds; errno = EINVAL; return WAIT_FAILED; }
BOOL CloseHandle(void *handle) { (void)handle; return 1; }

/* ---- sas.dll: no secure attention sequence to raise; the request is made visible on stderr. ---- */
void SendSAS(BOOL asUser) { fprintf(stderr, "SendSAS(%s)\n", asUser ? "user" : "service"); }
