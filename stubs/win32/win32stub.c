/*
 * Stand-in for Win32 calls that do not exist under Mono on Linux (see README).
 * user32's SendMessageW: the text boxes' cue banners; nothing to do here.
 */
#include <stdint.h>

intptr_t SendMessageW(intptr_t hWnd, uint32_t msg, intptr_t wParam, const void *lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}
