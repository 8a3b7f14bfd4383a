/* Stand-in of Windows' DPAPI on Linux: CryptProtectData, CryptUnprotectData (crypt32.dll)
 * and LocalFree (kernel32.dll), built as crypt32.dll.so and kernel32.dll.so.
 * Data is protected for the current user with a random per-user secret kept in
 * $HOME/.config/crypt32-standin/secret (mode 0600): encrypt-then-MAC with HMAC-SHA-256
 * as keystream and tag. Blob: "CSD1" | nonce[16] | ciphertext | tag[32].
 * The description and flags are ignored; optional entropy is bound into the tag.
 * Failures return FALSE and set errno (Marshal.GetLastWin32Error). */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

/* ---- SHA-256 ---- */
typedef struct { uint32_t h[8]; uint8_t b[64]; uint64_t n; } sha_t;

static const uint32_t K[64] = {
 0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,
 0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
 0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,
 0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
 0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
 0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
 0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,
 0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};

#define ROR(x, n) ((x) >> (n) | (x) << (32 - (n)))
#define S3(x, a, b, c) (ROR(x, a) ^ ROR(x, b) ^ ROR(x, c))

static void sha_block(sha_t *s)
{
    uint32_t w[64], a[8], t1, t2, i;
    for (i = 0; i < 16; i++)
        w[i] = (uint32_t)s->b[4*i] << 24 | (uint32_t)s->b[4*i+1] << 16 | (uint32_t)s->b[4*i+2] << 8 | s->b[4*i+3];
    for (; i < 64; i++)
        w[i] = w[i-16] + (ROR(w[i-15], 7) ^ ROR(w[i-15], 18) ^ w[i-15] >> 3) + w[i-7]
             + (ROR(w[i-2], 17) ^ ROR(w[i-2], 19) ^ w[i-2] >> 10);
    memcpy(a, s->h, sizeof a);
    for (i = 0; i < 64; i++) {
        t1 = a[7] + S3(a[4], 6, 11, 25) + ((a[4] & a[5]) ^ (~a[4] & a[6])) + K[i] + w[i];
        t2 = S3(a[0], 2, 13, 22) + ((a[0] & a[1]) ^ (a[0] & a[2]) ^ (a[1] & a[2]));
        memmove(a + 1, a, 7 * sizeof a[0]);
        a[4] += t1; a[0] = t1 + t2;
    }
    for (i = 0; i < 8; i++) s->h[i] += a[i];
}

static void sha_init(sha_t *s)
{
    static const uint32_t h0[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(s->h, h0, sizeof h0);
    s->n = 0;
}

static void sha_update(sha_t *s, const uint8_t *p, size_t len)
{
    while (len--) {
        s->b[s->n++ % 64] = *p++;
        if (s->n % 64 == 0) sha_block(s);
    }
}

static void sha_final(sha_t *s, uint8_t out[32])
{
    uint64_t bits = s->n * 8;
    uint8_t c = 0x80;
    int i;
    /* Padding: 0x80, zeros up to 56 mod 64, then the bit length big-endian. */
    for (sha_update(s, &c, 1), c = 0; s->n % 64 != 56;) sha_update(s, &c, 1);
    for (i = 7; i >= 0; i--) { c = (uint8_t)(bits >> (8 * i)); sha_update(s, &c, 1); }
    for (i = 0; i < 32; i++) out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

/* ---- HMAC-SHA-256 with a 32-byte key ---- */
typedef struct { sha_t in; uint8_t opad[64]; } hmac_t;

static void hmac_init(hmac_t *m, const uint8_t key[32], uint8_t domain)
{
    uint8_t ipad[64];
    for (int i = 0; i < 64; i++) {
        ipad[i] = (i < 32 ? key[i] : 0) ^ 0x36;
        m->opad[i] = (i < 32 ? key[i] : 0) ^ 0x5c;
    }
    /* The first message byte separates the keystream ('E') from the tag ('M'). */
    sha_init(&m->in); sha_update(&m->in, ipad, 64); sha_update(&m->in, &domain, 1);
}

static void hmac_final(hmac_t *m, uint8_t out[32])
{
    sha_t o;
    uint8_t d[32];
    sha_final(&m->in, d);
    sha_init(&o); sha_update(&o, m->opad, 64); sha_update(&o, d, 32); sha_final(&o, out);
}

/* XORs len bytes of src into dst with the keystream HMAC(key, 'E' | nonce | counter). */
static void xor_stream(const uint8_t key[32], const uint8_t nonce[16], const uint8_t *src, uint8_t *dst, size_t len)
{
    uint8_t ks[32], ctr[4];
    uint32_t blk = 0;
    size_t i = 0;
    hmac_t m;
    for (; i < len; blk++) {
        ctr[0] = blk >> 24; ctr[1] = blk >> 16; ctr[2] = blk >> 8; ctr[3] = blk;
        hmac_init(&m, key, 'E'); sha_update(&m.in, nonce, 16); sha_update(&m.in, ctr, 4); hmac_final(&m, ks);
        for (int j = 0; j < 32 && i < len; j++, i++) dst[i] = src[i] ^ ks[j];
    }
}

/* Tag = HMAC(key, 'M' | header | ciphertext | entropy). */
static void tag(const uint8_t key[32], const uint8_t *p, size_t len, const DATA_BLOB *ent, uint8_t out[32])
{
    hmac_t m;
    hmac_init(&m, key, 'M'); sha_update(&m.in, p, len);
    if (ent && ent->pbData) sha_update(&m.in, ent->pbData, ent->cbData);
    hmac_final(&m, out);
}

/* ---- per-user secret ---- */
static int load_secret(uint8_t k[32])
{
    char dir[4096], path[4200], tmp[4200];
    const char *home = getenv("HOME");
    struct passwd *pw;
    struct stat st;
    int fd, ok, tries;
    if ((!home || !*home) && (pw = getpwuid(getuid()))) home = pw->pw_dir;
    if (!home || !*home) { errno = ENOENT; return -1; }
    if (snprintf(dir, sizeof dir, "%s/.config", home) >= (int)sizeof dir) { errno = ENAMETOOLONG; return -1; }
    mkdir(dir, 0700);
    mkdir(strcat(dir, "/crypt32-standin"), 0700);
    snprintf(path, sizeof path, "%s/secret", dir);
    for (tries = 0; tries < 3; tries++) {
        fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC);
        if (fd >= 0) {
            /* Only a file of this user's that nobody else can read is used. */
            ok = fstat(fd, &st) == 0 && st.st_uid == getuid() && !(st.st_mode & 077) && read(fd, k, 32) == 32;
            close(fd);
            if (!ok) errno = EACCES;
            return ok ? 0 : -1;
        }
        if (errno != ENOENT) return -1;
        /* First use: write a new secret to a 0600 temporary file, then link it into
         * place, so concurrent first calls all end up reading the same secret. */
        snprintf(tmp, sizeof tmp, "%s/secret.XXXXXX", dir);
        if ((fd = mkstemp(tmp)) < 0) return -1;
        ok = getrandom(k, 32, 0) == 32 && write(fd, k, 32) == 32 && fsync(fd) == 0;
        close(fd);
        if (ok) ok = link(tmp, path) == 0 || errno == EEXIST;
        unlink(tmp);
        if (!ok) return -1;
    }
    errno = EAGAIN;
    return -1;
}

static int fail(int e) { errno = e; return 0; }

int CryptProtectData(DATA_BLOB *in, const void *descr, DATA_BLOB *ent, void *res, void *prompt, int flags, DATA_BLOB *out)
{
    uint8_t k[32], *o;
    size_t n;
    if (!in || !out || (in->cbData && !in->pbData) || in->cbData > 0x7fffffffu - 52) return fail(EINVAL);
    if (load_secret(k)) return 0;
    n = (size_t)in->cbData + 52;
    if (!(o = malloc(n))) return fail(ENOMEM);
    memcpy(o, "CSD1", 4);
    if (getrandom(o + 4, 16, 0) != 16) { free(o); return fail(EIO); }
    xor_stream(k, o + 4, in->pbData, o + 20, in->cbData);
    tag(k, o, n - 32, ent, o + n - 32);
    out->cbData = (uint32_t)n; out->pbData = o;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, uint16_t **descr, DATA_BLOB *ent, void *res, void *prompt, int flags, DATA_BLOB *out)
{
    uint8_t k[32], t[32], diff = 0, *o;
    size_t n, i;
    if (!in || !out || (in->cbData && !in->pbData)) return fail(EINVAL);
    n = in->cbData;
    if (n < 52 || memcmp(in->pbData, "CSD1", 4)) return fail(EBADMSG);
    if (load_secret(k)) return 0;
    tag(k, in->pbData, n - 32, ent, t);
    for (i = 0; i < 32; i++) diff |= t[i] ^ in->pbData[n - 32 + i];
    if (diff) return fail(EBADMSG);
    if (!(o = malloc(n - 52 ? n - 52 : 1))) return fail(ENOMEM);
    xor_stream(k, in->pbData + 4, in->pbData + 20, o, n - 52);
    /* The description is not stored; an empty one is returned when asked for. */
    if (descr && !(*descr = calloc(1, sizeof **descr))) { free(o); return fail(ENOMEM); }
    out->cbData = (uint32_t)(n - 52); out->pbData = o;
    return 1;
}

void *LocalFree(void *mem) { free(mem); return NULL; }
