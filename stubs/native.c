/* Stand-in for the native code that Module1 imports: wcslen and wcscpy_s of msvcrt.dll, which work
   on 16-bit wide strings, and AllocateNativeBuffer of pelsaDexUnManaged.dll, the native side's
   allocator (the native side frees what it returns). Built as msvcrt.dll.so and
   pelsaDexUnManaged.dll.so. */
#include <stdlib.h>

typedef unsigned short wchar16;

unsigned int wcslen(const wchar16 *s)
{
    unsigned int n = 0;
    while (s[n] != 0)
        n++;
    return n;
}

/* Copies src with its terminator into dest, which holds size characters. Returns 0 on success;
   when src does not fit, dest is left empty and ERANGE (34) is returned. */
int wcscpy_s(wchar16 *dest, unsigned int size, const wchar16 *src)
{
    unsigned int i;
    if (dest == NULL || src == NULL || size == 0)
        return 22; /* EINVAL */
    for (i = 0; i < size; i++) {
        dest[i] = src[i];
        if (src[i] == 0)
            return 0;
    }
    dest[0] = 0;
    return 34;
}

void *AllocateNativeBuffer(unsigned int size)
{
    return malloc(size);
}
