/* Stand-in for the Windows shell's Shell32.dll. ExtractIconEx fills both arrays with blank
 * icons; under Mono an HICON is a libgdiplus bitmap, so each one is a new empty bitmap. */
#include <stddef.h>

int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);

static void *blank_icon(int size)
{
    void *bitmap = NULL;
    GdipCreateBitmapFromScan0(size, size, 0, 0x26200A, NULL, &bitmap);
    return bitmap;
}

int ExtractIconEx(const char *file, int index, void **large, void **small, int count)
{
    for (int i = 0; i < count; i++)
    {
        if (large != NULL)
            large[i] = blank_icon(32);
        if (small != NULL)
            small[i] = blank_icon(16);
    }
    return count;
}
