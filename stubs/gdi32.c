/* Stand-in for Windows' gdi32.dll AddFontResourceW, for runs under Mono (see GalleMex.dll.config).
   It registers nothing: it answers 1 when the font file opens (errno 0), else 0 with errno set. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>

int AddFontResourceW(const uint16_t *fileName)
{
    char path[4096];
    size_t inLeft = 0, outLeft = sizeof path - 1;
    while (fileName[inLeft]) inLeft++;
    inLeft *= 2;
    char *in = (char *)fileName, *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1) return 0;
    size_t converted = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (converted == (size_t)-1) return 0;
    *out = '\0';
    FILE *font = fopen(path, "rb");
    if (!font) return 0;
    fclose(font);
    errno = 0;
    return 1;
}
