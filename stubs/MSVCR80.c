/* Stand-in for the C runtime: only the calls that the driver's module start and stop make. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static uintptr_t cookie;

static uintptr_t get_cookie(void)
{
    if (cookie == 0)
        cookie = ((uintptr_t)getpid() << 16) ^ (uintptr_t)&cookie ^ 0x5A5A5A5Au;
    return cookie;
}

void *_encode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ get_cookie());
}

void *_decode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ get_cookie());
}

void *_encoded_null(void)
{
    return _encode_pointer(NULL);
}

void _cexit(void)
{
    fflush(NULL);
}
