/* Stand-in for the host system's wrapper library: only the allocator that the driver calls. */
#include <stdlib.h>

void *QSSYS_AllocBasic(unsigned int size)
{
    return calloc(1, size);
}

void QSSYS_FreeBasic(void *p)
{
    free(p);
}
