/*
 * Windows stand-in for Linux/Mono: libgdi32.so, which ClipStock.exe.config maps gdi32.dll to
 * (Mono's own config sends gdi32.dll to libgdiplus, which lacks this entry point). It is not
 * part of the program on Windows. AddFontMemResourceEx reports one font added and does
 * nothing else: the program also loads the font into a PrivateFontCollection, which is what
 * draws it under Mono.
 */
#include <stdint.h>

void *AddFontMemResourceEx(void *font, unsigned int size, void *reserved, unsigned int *count)
{
    static uintptr_t next = 1;
    (void)reserved;
    if (!font || !size || !count) return 0;
    *count = 1;
    return (void *)__sync_fetch_and_add(&next, 1);
}
