/*
 * Windows stand-in for Linux/Mono: libgdi32.so, which ClipStock.exe.config maps gdi32.dll to
 * (Mono's own config sends gdi32.dll to libgdiplus, which lacks this entry point). It is not
 * part of the program on Windows. AddFontMemResourceEx makes the font known by its name to this
 * process, as GDI does: the bytes go to a memory file of their own, which fontconfig (where
 * libgdiplus looks fonts up) adds to its current configuration. libgdiplus draws the installed
 * fonts through one Pango font map, which keeps the font list it read first, so that map is told
 * of the change (it is the third field of the collection GdipNewInstalledFontCollection returns).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>
#include <fontconfig/fontconfig.h>

void *AddFontMemResourceEx(void *font, unsigned int size, void *reserved, unsigned int *count)
{
    char path[64];
    int fd;
    void *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD), **fonts;
    int (*installed)(void ***) = gdip ? (int (*)(void ***))dlsym(gdip, "GdipNewInstalledFontCollection") : 0;
    void (*changed)(void *) = gdip ? (void (*)(void *))dlsym(gdip, "pango_fc_font_map_config_changed") : 0;
    (void)reserved;
    if (!font || !size || !count) return 0;
    fd = memfd_create("font", MFD_CLOEXEC);
    if (fd < 0) return 0;
    if (write(fd, font, size) != (ssize_t)size) { close(fd); return 0; }
    snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
    if (!FcConfigAppFontAddFile(NULL, (const FcChar8 *)path)) { close(fd); return 0; }
    if (installed && changed && installed(&fonts) == 0) changed(fonts[2]);
    *count = 1;
    return (void *)(long)fd;
}
