/* Renderer stand-in: DrawTextA draws nothing. It lays the text out in the rect in the fixed-pitch
   font of GDI32.c (8 by 16 pixels), breaking at each '\n' and wrapping at the rect's width, and
   returns the height of that text. */
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;

int DrawTextA(void *hdc, const char *text, int count, RECT *rect, unsigned int format)
{
    int perLine = (rect->right - rect->left) / 8, lines = 0, column = 0, i;
    (void)hdc;
    (void)format;
    if (count < 0)
        count = (int)strlen(text);
    for (i = 0; i < count; i++) {
        if (text[i] == '\n' || (perLine > 0 && column == perLine)) {
            lines++;
            column = 0;
        }
        if (text[i] != '\n')
            column++;
    }
    return (count > 0 ? lines + 1 : 0) * 16;
}
