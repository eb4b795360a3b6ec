/* Stand-in for Windows' oleaut32: BSTRs, VARIANTs, and one-dimensional SAFEARRAYs of bytes
   in a layout of this stand-in's own. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define VT_ARRAY 0x2000
#define E_INVALIDARG ((int)0x80070057)
#define DISP_E_BADINDEX ((int)0x8002000B)

typedef struct { uint32_t count; int lbound; unsigned char data[]; } SafeArray;

uint16_t *SysAllocString(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    uint32_t *block = malloc(4 + (length + 1) * 2);
    *block = length * 2;
    memcpy(block + 1, text, (length + 1) * 2);
    return (uint16_t *)(block + 1);
}

void SysFreeString(uint16_t *bstr)
{
    if (bstr) free((uint32_t *)bstr - 1);
}

void VariantInit(unsigned char *variant)
{
    memset(variant, 0, 24);
}

int VariantClear(unsigned char *variant)
{
    if (*(uint16_t *)variant & VT_ARRAY) free(*(SafeArray **)(variant + 8));
    memset(variant, 0, 24);
    return 0;
}

SafeArray *SafeArrayCreateVector(uint16_t vt, int lbound, uint32_t count)
{
    SafeArray *array = calloc(1, sizeof(SafeArray) + count);
    array->count = count;
    array->lbound = lbound;
    return array;
}

static int Check(SafeArray *array, const int *index)
{
    if (!array) return E_INVALIDARG;
    return *index < array->lbound || *index - array->lbound >= (int64_t)array->count ? DISP_E_BADINDEX : 0;
}

int SafeArrayPutElement(SafeArray *array, int *index, void *value)
{
    int result = Check(array, index);
    if (result == 0) array->data[*index - array->lbound] = *(unsigned char *)value;
    return result;
}

int SafeArrayGetElement(SafeArray *array, int *index, void *value)
{
    int result = Check(array, index);
    if (result == 0) *(unsigned char *)value = array->data[*index - array->lbound];
    return result;
}
