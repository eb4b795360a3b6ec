/* Stand-in for Windows' kernel32: LocalAlloc and LocalFree on the C heap. */
#include <stdlib.h>

#define LMEM_ZEROINIT 0x40

void *LocalAlloc(unsigned flags, unsigned bytes)
{
    return flags & LMEM_ZEROINIT ? calloc(1, bytes) : malloc(bytes);
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
