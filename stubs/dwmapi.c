/*
 * Windows stand-in for Linux/Mono: libdwmapi.so, loaded by Mono for [DllImport("dwmapi.dll")].
 * It is not part of the program on Windows. X11 has no window corner preference, so
 * DwmSetWindowAttribute does nothing and reports success.
 */
int DwmSetWindowAttribute(void *hwnd, unsigned int attr, const void *value, unsigned int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}
