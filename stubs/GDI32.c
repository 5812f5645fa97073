/* Renderer stand-in: GetTextMetricsA reports the metrics of one fixed-pitch font, 8 by 16 pixels. */
#include <string.h>

typedef struct {
    int tmHeight, tmAscent, tmDescent, tmInternalLeading, tmExternalLeading, tmAveCharWidth,
        tmMaxCharWidth, tmWeight, tmOverhang, tmDigitizedAspectX, tmDigitizedAspectY;
    unsigned char tmFirstChar, tmLastChar, tmDefaultChar, tmBreakChar, tmItalic, tmUnderlined,
        tmStruckOut, tmPitchAndFamily, tmCharSet;
} TEXTMETRICA;

int GetTextMetricsA(void *hdc, TEXTMETRICA *tm)
{
    (void)hdc;
    memset(tm, 0, sizeof *tm);
    tm->tmHeight = 16;
    tm->tmAscent = 13;
    tm->tmDescent = 3;
    tm->tmAveCharWidth = 8;
    tm->tmMaxCharWidth = 8;
    tm->tmWeight = 400;
    tm->tmDigitizedAspectX = 96;
    tm->tmDigitizedAspectY = 96;
    tm->tmFirstChar = 0x20;
    tm->tmLastChar = 0xFF;
    tm->tmDefaultChar = '?';
    tm->tmBreakChar = ' ';
    tm->tmPitchAndFamily = 0x30; /* FF_MODERN, fixed pitch */
    return 1;
}
