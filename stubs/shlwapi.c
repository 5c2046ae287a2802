/*
 * Stand-in for the Windows shell library shlwapi.dll, built by src/Miruka.csproj into
 * libshlwapi.so beside Miruka.exe, where Mono finds it for [DllImport("shlwapi.dll")].
 * It holds the one function Miruka calls: StrCmpLogicalW, the natural order comparison that
 * NaturalStringComparer uses for file names, full paths and '/'-separated archive entry names.
 * Runs of digits compare as numbers ("img2" before "img10"), everything else compares one
 * UTF-16 code unit at a time without regard to case. The result is negative, zero or positive.
 */
#include <stdint.h>
#include <wctype.h>

static int is_digit(uint16_t c)
{
    return c >= '0' && c <= '9';
}

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b)
    {
        if (is_digit(*a) && is_digit(*b))
        {
            /* Leading zeros carry no value; then the longer run is the larger number, and runs
               of the same length compare by their first differing digit. */
            while (*a == '0' && is_digit(a[1])) a++;
            while (*b == '0' && is_digit(b[1])) b++;
            const uint16_t *enda = a, *endb = b;
            while (is_digit(*enda)) enda++;
            while (is_digit(*endb)) endb++;
            if (enda - a != endb - b) return (enda - a) < (endb - b) ? -1 : 1;
            for (; a < enda; a++, b++)
            {
                if (*a != *b) return *a < *b ? -1 : 1;
            }
            continue;
        }

        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++;
        b++;
    }
    if (*a) return 1;
    if (*b) return -1;
    return 0;
}
