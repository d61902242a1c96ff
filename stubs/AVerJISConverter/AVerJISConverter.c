/* Replacement for the tuner vendor's AVerJISConverter.dll, which can't be had here.
 * JIS8toUnicode decodes ARIB STD-B24 8-unit code as far as mail text needs;
 * the AVer* functions stand in for the tuners: one tuner per card id listed in
 * the environment variable BCAS_CARD_IDS (comma-separated; none when unset).
 * Strings are NUL-terminated UTF-16, owned by this library. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { KANJI = 0x142, ALNUM = 0x4A, HIRAGANA = 0x30, KATAKANA = 0x31 };

static const uint16_t hiragana_tail[] = { 0x309D, 0x309E, 0x30FC, 0x3002, 0x300C, 0x300D, 0x3001, 0x30FB };
static const uint16_t katakana_tail[] = { 0x30FD, 0x30FE, 0x30FC, 0x3002, 0x300C, 0x300D, 0x3001, 0x30FB };

static uint16_t *unicode_buffer;

static uint16_t kanji(unsigned char row, unsigned char cell)
{
    static iconv_t cd = (iconv_t)-1;
    char euc[2] = { (char)(row | 0x80), (char)(cell | 0x80) }, *in = euc, *out;
    uint16_t c = 0;
    size_t in_left = 2, out_left = 2;
    if (cd == (iconv_t)-1)
        cd = iconv_open("UTF-16LE", "EUC-JP");
    out = (char *)&c;
    if (cd == (iconv_t)-1 || iconv(cd, &in, &in_left, &out, &out_left) == (size_t)-1)
        return 0;
    return c;
}

/* Designates the set of final byte f (0x100 added for a 2-byte set) to G[n]. */
static int designate(const unsigned char *s, int i, int length, int g[4])
{
    int two_byte = 0, n = 0;
    if (i < length && s[i] == 0x24) { two_byte = 0x100; i++; }
    if (i < length && s[i] >= 0x28 && s[i] <= 0x2B) n = s[i++] - 0x28;
    if (i < length && s[i] == 0x20) i++; /* DRCS: designated, never decoded */
    if (i < length) g[n] = s[i] | two_byte;
    return i + 1;
}

void JIS8toUnicode(const unsigned char *jis8, int length, uint16_t **unicode)
{
    int g[4] = { KANJI, ALNUM, HIRAGANA, KATAKANA }, gl = 0, gr = 2, single = -1, n = 0, i = 0;
    free(unicode_buffer);
    unicode_buffer = malloc((length + 1) * sizeof(uint16_t));
    while (i < length) {
        unsigned char b = jis8[i++];
        if (b == 0x1B && i < length) {
            unsigned char e = jis8[i];
            if (e == 0x6E) { gl = 2; i++; }
            else if (e == 0x6F) { gl = 3; i++; }
            else if (e == 0x7E) { gr = 1; i++; }
            else if (e == 0x7D) { gr = 2; i++; }
            else if (e == 0x7C) { gr = 3; i++; }
            else i = designate(jis8, i, length, g);
        }
        else if (b == 0x0F) gl = 0;
        else if (b == 0x0E) gl = 1;
        else if (b == 0x19) single = 2;
        else if (b == 0x1D) single = 3;
        else if (b == 0x0D) unicode_buffer[n++] = '\n';
        else if (b == 0x20) unicode_buffer[n++] = ' ';
        else if ((b & 0x7F) > 0x20 && (b & 0x7F) < 0x7F) {
            int set = g[single >= 0 ? single : (b & 0x80) ? gr : gl];
            unsigned char c = b & 0x7F;
            uint16_t u = 0;
            single = -1;
            if (set & 0x100) {
                if (i >= length)
                    break;
                c = jis8[i++] & 0x7F;
                if (set == KANJI)
                    u = kanji(b & 0x7F, c);
            }
            else if (set == ALNUM) u = c;
            else if (set == HIRAGANA) u = c <= 0x73 ? 0x3041 + c - 0x21 : c >= 0x77 ? hiragana_tail[c - 0x77] : 0;
            else if (set == KATAKANA) u = c <= 0x76 ? 0x30A1 + c - 0x21 : katakana_tail[c - 0x77];
            if (u)
                unicode_buffer[n++] = u;
        }
    }
    unicode_buffer[n] = 0;
    *unicode = unicode_buffer;
}

/* The card id of tuner index (0-based) in BCAS_CARD_IDS, into id; 0 when there is none. */
static int card_id(int index, char *id, size_t size)
{
    const char *ids = getenv("BCAS_CARD_IDS");
    size_t length;
    for (; ids && *ids; index--) {
        length = strcspn(ids, ",");
        if (index == 0 && length < size) {
            memcpy(id, ids, length);
            id[length] = 0;
            return 1;
        }
        ids += length + (ids[length] == ',');
    }
    return 0;
}

static uint16_t *widen(const char *s, uint16_t *buffer)
{
    int i = 0;
    do buffer[i] = (unsigned char)s[i]; while (s[i++]);
    return buffer;
}

void AVerGetDeviceCount(int *count)
{
    char id[64];
    for (*count = 0; card_id(*count, id, sizeof id); ++*count)
        ;
}

void AVerGetDeviceName(int index, uint16_t **name, uint16_t **device_path)
{
    static uint16_t name_buffer[32], path_buffer[32];
    char text[32];
    snprintf(text, sizeof text, "Tuner %d", index);
    *name = widen(text, name_buffer);
    snprintf(text, sizeof text, "tuner#%d", index);
    *device_path = widen(text, path_buffer);
}

/* The instance is the tuner's index + 1, found by its device path. */
int AVerCreateInstanceByDevicePath(const uint16_t *device_path, void **instance)
{
    uint16_t *name, *path;
    int count, index, i;
    AVerGetDeviceCount(&count);
    for (index = 0; index < count; index++) {
        AVerGetDeviceName(index, &name, &path);
        for (i = 0; path[i] && path[i] == device_path[i]; i++)
            ;
        if (path[i] == device_path[i]) {
            *instance = (void *)(intptr_t)(index + 1);
            return 0;
        }
    }
    *instance = NULL;
    return -1;
}

int AVerGetBcasCardID(void *instance, uint16_t **id)
{
    static uint16_t id_buffer[64];
    char text[64];
    *id = NULL;
    if (!instance || !card_id((int)(intptr_t)instance - 1, text, sizeof text))
        return -1;
    *id = widen(text, id_buffer);
    return 0;
}
