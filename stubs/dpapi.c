/*
 * Stand-in for the three Windows exports that Norrinix.Core's Dpapi class calls, for Linux, where crypt32.dll
 * and kernel32.dll do not exist: CryptProtectData, CryptUnprotectData and LocalFree. The build compiles it
 * with gcc (only where the OS is not Windows) and places it beside the test binaries as libcrypt32.dll.so and
 * libkernel32.dll.so, the names the .NET runtime probes for "crypt32.dll" and "kernel32.dll".
 *
 * Data is bound to this user: it is sealed with AES-256-GCM under a key kept in the user's home
 * (~/.norrinix/dpapi.key, created on first use, readable by the user alone) and the user id as associated data.
 * Data that was changed, or sealed under another key, fails to open and the call returns FALSE.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

#define KEY_BYTES 32
#define NONCE_BYTES 12
#define TAG_BYTES 16
static const uint8_t Magic[4] = { 'N', 'X', 'D', '1' };

static int load_key(uint8_t key[KEY_BYTES])
{
    const char *home = getenv("HOME");
    char folder[4000], path[4096];
    if (!home || snprintf(folder, sizeof folder, "%s/.norrinix", home) >= (int)sizeof folder) return 0;
    snprintf(path, sizeof path, "%s/dpapi.key", folder);
    int fd = open(path, O_RDONLY);
    if (fd < 0) {
        uint8_t fresh[KEY_BYTES];
        if (RAND_bytes(fresh, KEY_BYTES) != 1) return 0;
        mkdir(folder, 0700);
        /* O_EXCL: when two callers race, the one that loses reads the winner's key. */
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) {
            int written = write(fd, fresh, KEY_BYTES) == KEY_BYTES;
            close(fd);
            if (!written) { unlink(path); return 0; }
        }
        fd = open(path, O_RDONLY);
        if (fd < 0) return 0;
    }
    int ok = read(fd, key, KEY_BYTES) == KEY_BYTES;
    close(fd);
    return ok;
}

static int seal(int encrypt, const uint8_t *key, const uint8_t *nonce, const uint8_t *in, int length,
                uint8_t *out, uint8_t *tag)
{
    uint32_t user = (uint32_t)getuid();
    int ok = 0, n = 0;
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    if (!ctx) return 0;
    if (EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL, encrypt) == 1 &&
        EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_BYTES, NULL) == 1 &&
        EVP_CipherInit_ex(ctx, NULL, NULL, key, nonce, encrypt) == 1 &&
        EVP_CipherUpdate(ctx, NULL, &n, (const uint8_t *)&user, sizeof user) == 1 &&
        (length == 0 || EVP_CipherUpdate(ctx, out, &n, in, length) == 1) &&
        (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_BYTES, tag) == 1) &&
        EVP_CipherFinal_ex(ctx, out + (length == 0 ? 0 : n), &n) == 1 &&
        (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_BYTES, tag) == 1))
        ok = 1;
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(DATA_BLOB *input, const void *description, DATA_BLOB *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *output)
{
    uint8_t key[KEY_BYTES];
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!input || !output || !load_key(key)) { errno = EACCES; return 0; }
    size_t total = sizeof Magic + NONCE_BYTES + input->cbData + TAG_BYTES;
    uint8_t *blob = malloc(total);
    if (!blob) { errno = ENOMEM; return 0; }
    uint8_t *nonce = blob + sizeof Magic, *body = nonce + NONCE_BYTES, *tag = body + input->cbData;
    memcpy(blob, Magic, sizeof Magic);
    if (RAND_bytes(nonce, NONCE_BYTES) != 1 || !seal(1, key, nonce, input->pbData, (int)input->cbData, body, tag)) {
        free(blob);
        errno = EIO;
        return 0;
    }
    output->cbData = (uint32_t)total;
    output->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *input, void *description, DATA_BLOB *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *output)
{
    uint8_t key[KEY_BYTES];
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    size_t overhead = sizeof Magic + NONCE_BYTES + TAG_BYTES;
    if (!input || !output || input->cbData < overhead || memcmp(input->pbData, Magic, sizeof Magic) != 0) {
        errno = EINVAL;
        return 0;
    }
    if (!load_key(key)) { errno = EACCES; return 0; }
    size_t length = input->cbData - overhead;
    uint8_t *nonce = input->pbData + sizeof Magic, *body = nonce + NONCE_BYTES, *tag = body + length;
    uint8_t *plain = malloc(length ? length : 1);
    if (!plain) { errno = ENOMEM; return 0; }
    if (!seal(0, key, nonce, body, (int)length, plain, tag)) {
        free(plain);
        errno = EBADMSG;
        return 0;
    }
    output->cbData = (uint32_t)length;
    output->pbData = plain;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
