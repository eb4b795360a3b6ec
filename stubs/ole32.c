/* Stand-in for Windows' ole32 (COM), its WMI service and the BIOS that answers it.
   CoCreateInstance gives a locator, its ConnectServer the services; ExecQuery takes the battery
   number out of the query's text and answers with one object that holds that battery's data block,
   read from the file named by the number (0, 1, ...) in the folder that HPBATTERY_WMI points at;
   with no such file or no setting it answers with no object. The object's Get gives the block as
   a VT_ARRAY|VT_UI1 VARIANT. Every object is freed on its last Release. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define VT_UI1 17
#define WBEM_S_FALSE 1

typedef void (*Method)(void);
typedef struct { Method *vtbl; int refs; int size; unsigned char data[256]; } Object;

void *SafeArrayCreateVector(uint16_t vt, int lbound, uint32_t count);
int SafeArrayPutElement(void *array, int *index, void *value);

static Object *Create(Method *vtbl)
{
    Object *object = calloc(1, sizeof(Object));
    object->vtbl = vtbl;
    object->refs = 1;
    return object;
}

static uint32_t Release(Object *object)
{
    int refs = --object->refs;
    if (refs == 0) free(object);
    return refs;
}

static int Get(Object *object, const uint16_t *name, int flags, unsigned char *variant, int *type, int *flavor)
{
    void *array = SafeArrayCreateVector(VT_UI1, 0, object->size);
    for (int i = 0; i < object->size; i++) SafeArrayPutElement(array, &i, &object->data[i]);
    *(uint16_t *)variant = 0x2000 | VT_UI1;
    *(void **)(variant + 8) = array;
    return 0;
}

static Method ObjectMethods[] = {[2] = (Method)Release, [4] = (Method)Get};

static int Next(Object *enumerator, int timeout, uint32_t count, Object **objects, uint32_t *returned)
{
    *returned = 0;
    if (enumerator->size < 0) return WBEM_S_FALSE;
    Object *object = Create(ObjectMethods);
    object->size = enumerator->size;
    memcpy(object->data, enumerator->data, enumerator->size);
    enumerator->size = -1;
    *objects = object;
    *returned = 1;
    return 0;
}

static Method EnumeratorMethods[] = {[2] = (Method)Release, [4] = (Method)Next};

static int ExecQuery(Object *services, const uint16_t *language, const uint16_t *query, int flags, void *context, Object **enumerator)
{
    int number = 0;
    while (*query && *query != '=') query++;
    for (; *query; query++)
        if (*query >= '0' && *query <= '9') number = number * 10 + *query - '0';
    *enumerator = Create(EnumeratorMethods);
    (*enumerator)->size = -1;
    const char *folder = getenv("HPBATTERY_WMI");
    char path[4096];
    FILE *file = NULL;
    if (folder)
    {
        snprintf(path, sizeof path, "%s/%d", folder, number);
        file = fopen(path, "rb");
    }
    if (file)
    {
        (*enumerator)->size = fread((*enumerator)->data, 1, sizeof (*enumerator)->data, file);
        fclose(file);
    }
    return 0;
}

static Method ServicesMethods[] = {[2] = (Method)Release, [20] = (Method)ExecQuery};

static int ConnectServer(Object *locator, uint16_t *resource, uint16_t *user, uint16_t *password, uint16_t *locale,
                         int flags, uint16_t *authority, void *context, Object **services)
{
    *services = Create(ServicesMethods);
    return 0;
}

static Method LocatorMethods[] = {[2] = (Method)Release, [3] = (Method)ConnectServer};

int CoInitialize(void *reserved) { return 0; }

int CoInitializeSecurity(void *descriptor, int count, void *services, void *reserved1, uint32_t level, uint32_t impersonation,
                         void *list, uint32_t capabilities, void *reserved3) { return 0; }

int CoSetProxyBlanket(void *proxy, uint32_t authentication, uint32_t authorization, uint16_t *name, uint32_t level,
                      uint32_t impersonation, void *identity, uint32_t capabilities) { return 0; }

int CoCreateInstance(void *clsid, void *outer, uint32_t context, void *iid, Object **locator)
{
    *locator = Create(LocatorMethods);
    return 0;
}
