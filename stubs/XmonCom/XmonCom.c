/* Stand-in for the native library of the product's scanner service (XmonCom.dll; here
   libXmonCom.so), which is not in this repository. It holds no signing key: DkimSignPInvoke returns
   a DKIM-Signature value with d=, s= ("dkim_selector" in the XMONCOM_SETTINGS file, else "default"),
   t= and the signed header names found in the message when it lies in an unencrypted temp file
   (else h=from), and empty bh= and b=. The caller frees the malloc'd result. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

static void utf16_to_utf8(const uint16_t *src, char *dst, size_t size)
{
    size_t n = 0;
    for (; src && *src && n + 4 < size; src++)
    {
        uint32_t c = *src;
        if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++src - 0xDC00);
        if (c < 0x80)
            dst[n++] = (char)c;
        else
        {
            int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            dst[n++] = (char)(((0xFF << (7 - extra)) & 0xFF) | (c >> (6 * extra)));
            while (extra--)
                dst[n++] = (char)(0x80 | ((c >> (6 * extra)) & 0x3F));
        }
    }
    dst[n] = 0;
}

static void read_selector(char *sel, size_t size)
{
    const char *path = getenv("XMONCOM_SETTINGS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024];
    snprintf(sel, size, "default");
    while (f && fgets(line, sizeof line, f))
    {
        char *key = line + strspn(line, " \t"), *eq = strchr(key, '='), *end = eq;
        if (*key == '#' || !eq)
            continue;
        while (end > key && isspace((unsigned char)end[-1]))
            end--;
        if (end - key == 13 && !strncasecmp(key, "dkim_selector", 13))
        {
            char *value = eq + 1 + strspn(eq + 1, " \t");
            value[strcspn(value, " \t\r\n")] = 0;
            if (*value)
                snprintf(sel, size, "%s", value);
        }
    }
    if (f)
        fclose(f);
}

/* The file starts with the temp stream's header (uint32 flags, bit 0 = encrypted). */
static void signed_headers(const char *path, uint32_t offset, uint32_t size, char *h, size_t hsize)
{
    static const char *names[] = { "from", "to", "cc", "subject", "date", "message-id", "reply-to", "mime-version", "content-type", NULL };
    FILE *f = *path ? fopen(path, "rb") : NULL;
    uint32_t flags = 1;
    char line[1024];
    h[0] = 0;
    if (f && fread(&flags, 4, 1, f) == 1 && !(flags & 1) && fseek(f, offset, SEEK_SET) == 0)
    {
        while (ftell(f) < (long)offset + size && fgets(line, sizeof line, f) && line[0] != '\r' && line[0] != '\n')
        {
            char *colon = strchr(line, ':');
            if (line[0] == ' ' || line[0] == '\t' || !colon)
                continue;
            *colon = 0;
            for (int i = 0; names[i]; i++)
                if (!strcasecmp(line, names[i]) && strlen(h) + strlen(names[i]) + 2 < hsize)
                {
                    if (*h)
                        strcat(h, ":");
                    strcat(h, names[i]);
                }
        }
    }
    if (f)
        fclose(f);
    if (!*h)
        snprintf(h, hsize, "from");
}

char *DkimSignPInvoke(const char *domain, const uint16_t *shmem_name, uint32_t data_size, uint32_t data_offset,
                      const uint16_t *file_name, uint32_t recipient_category, const uint16_t *recipients)
{
    char path[4096], sel[256], h[512];
    char *ret = malloc(1024);
    (void)shmem_name; (void)recipient_category; (void)recipients;
    utf16_to_utf8(file_name, path, sizeof path);
    read_selector(sel, sizeof sel);
    signed_headers(path, data_offset, data_size, h, sizeof h);
    if (ret)
        snprintf(ret, 1024, "v=1; a=rsa-sha256; c=relaxed/relaxed; d=%s; s=%s; t=%ld; h=%s; bh=; b=",
                 domain ? domain : "", sel, (long)time(NULL), h);
    return ret;
}
