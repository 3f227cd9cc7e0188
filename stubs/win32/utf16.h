/* Shared by the Windows stand-ins (stubs/win32): UTF-16 (Windows WCHAR) <-> UTF-8 (Linux paths). */
#ifndef STANDIN_UTF16_H
#define STANDIN_UTF16_H

#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR16;

/* Length in code units up to the first NUL. */
static inline size_t w16len(const WCHAR16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* UTF-16 code units that the first `bytes` bytes of the UTF-8 string s make. */
static inline size_t w16units(const char *s, size_t bytes)
{
    size_t n = 0;
    for (size_t i = 0; i < bytes && s[i]; i++)
    {
        unsigned char c = (unsigned char)s[i];
        if ((c & 0xC0) != 0x80) n += c >= 0xF0 ? 2 : 1;
    }
    return n;
}

/* UTF-16 (n units) to a malloc'd UTF-8 string. */
static inline char *w16_to_utf8(const WCHAR16 *s, size_t n)
{
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for max units); returns units written, or -1 when it does not fit. */
static inline long utf8_to_w16(const char *s, WCHAR16 *out, size_t max)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 > max) return -1;
            c -= 0x10000;
            out[n++] = (WCHAR16)(0xD800 + (c >> 10));
            out[n++] = (WCHAR16)(0xDC00 + (c & 0x3FF));
        }
        else
        {
            if (n + 1 > max) return -1;
            out[n++] = (WCHAR16)c;
        }
    }
    return (long)n;
}

#endif
