/* Stand-in for Wallpip.Render.dll, the native DirectComposition renderer that Gpu.cs calls.
   The renderer is not rebuilt here: every entry point exists with the signature Gpu.cs imports,
   and no surface is ever created, so Gpu reports the code and the app draws without it. */
#include <stddef.h>

#define E_NOTIMPL ((int)0x80004001)
#define EXPORT __declspec(dllexport)

EXPORT int create_surface_v7(int x, int y, int width, int height, const unsigned char *pixels, int cell,
                             int atlasHeight, void **result, int *stage)
{
    *result = NULL;
    *stage = 0;
    return E_NOTIMPL;
}

EXPORT int replace_surface_art(void *surface, const unsigned char *pixels, int width, int height) { return E_NOTIMPL; }
EXPORT int set_plow_sheet(void *surface, const unsigned char *pixels, int width, int height) { return E_NOTIMPL; }
EXPORT int draw_surface(void *surface, const void *primitives, int count) { return E_NOTIMPL; }
EXPORT void release_surface(void *surface) { }
EXPORT int set_snowman_frame(void *surface, int index, const unsigned char *pixels, int width, int height) { return E_NOTIMPL; }
