/* Stand-in for Windows' user32 SetWindowDisplayAffinity: there is no screen-capture protection
   under X11, so it always answers failure (0). */
int SetWindowDisplayAffinity(void *hwnd, unsigned int affinity)
{
    (void)hwnd;
    (void)affinity;
    return 0;
}
