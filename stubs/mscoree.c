/*
 * Stand-in for mscoree.dll, the CLR's strong-name API, which exists only on Windows.
 * It holds the five functions that StrongName.cs calls, built as libmscoree.so so that
 * Mono finds it by the DllImport name. Key containers are files under ~/.mscoree-keys.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/sha.h>

#define NTE_BAD_KEY 0x80090003u
#define NTE_EXISTS 0x8009000Fu

static uint32_t last_error;

static uint32_t le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void put32(uint8_t *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = v >> (8 * i);
}

/* A private key blob: type 7, version 2, CALG_RSA_SIGN, "RSA2", and all its fields present. */
static int is_key_pair(const uint8_t *blob, int size)
{
    if (!blob || size < 20 || blob[0] != 7 || blob[1] != 2 || le32(blob + 4) != 0x2400 ||
        memcmp(blob + 8, "RSA2", 4) != 0 || (size_t)size < 20 + le32(blob + 12) / 16 * 9) {
        last_error = NTE_BAD_KEY;
        return 0;
    }
    return 1;
}

unsigned int StrongNameErrorInfo(void)
{
    return last_error;
}

int StrongNameGetPublicKey(const uint16_t *container, const uint8_t *blob, int size,
                           uint8_t **pub, int *pub_size)
{
    if (!is_key_pair(blob, size))
        return 0;
    uint32_t modulus = le32(blob + 12) / 8;
    *pub_size = 32 + modulus;
    *pub = malloc(*pub_size);
    put32(*pub, 0x2400);      /* signature algorithm */
    put32(*pub + 4, 0x8004);  /* SHA-1 */
    put32(*pub + 8, 20 + modulus);
    memcpy(*pub + 12, "\x06\x02\x00\x00\x00\x24\x00\x00RSA1", 12);
    memcpy(*pub + 24, blob + 12, 8 + modulus); /* bit length, exponent, modulus */
    return 1;
}

int StrongNameTokenFromPublicKey(const uint8_t *pub, int size, uint8_t **token, int *token_size)
{
    uint8_t hash[SHA_DIGEST_LENGTH];
    SHA1(pub, size, hash);
    *token_size = 8;
    *token = malloc(8);
    for (int i = 0; i < 8; i++)
        (*token)[i] = hash[SHA_DIGEST_LENGTH - 1 - i];
    return 1;
}

void StrongNameFreeBuffer(void *p)
{
    free(p);
}

int StrongNameKeyInstall(const uint16_t *name, const uint8_t *blob, int size)
{
    if (!is_key_pair(blob, size))
        return 0;
    char path[4096];
    int n = snprintf(path, 1024, "%s/.mscoree-keys", getenv("HOME"));
    mkdir(path, 0700);
    n += sprintf(path + n, "/");
    for (; *name && n < (int)sizeof path - 8; name++)
        n += sprintf(path + n, "%04x", *name);
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0) {
        last_error = errno == EEXIST ? NTE_EXISTS : 0x80004005u; /* E_FAIL */
        return 0;
    }
    int ok = write(fd, blob, size) == size;
    close(fd);
    return ok;
}
