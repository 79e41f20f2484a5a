/* Stand-in for the COM runtime's CoCreateInstance (ole32), for Mono on Linux: it answers as a
 * machine without the Windows Update Agent, with an object that knows only IUnknown, so that a
 * cast to any other interface fails with an InvalidCastException instead of aborting the runtime.
 * Built by DotNetXmppPipe.csproj into libole32.so, found through LD_LIBRARY_PATH. */
#include <stdlib.h>
#include <string.h>

#define S_OK 0L
#define E_NOINTERFACE 0x80004002L

typedef struct Unknown {
    void **vtable;
    long refs;
} Unknown;

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static long AddRef(Unknown *self)
{
    return ++self->refs;
}

static long Release(Unknown *self)
{
    long refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static long QueryInterface(Unknown *self, const unsigned char *iid, void **object)
{
    if (memcmp(iid, IID_IUnknown, 16) != 0) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *object = self;
    return S_OK;
}

static void *vtable[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release };

long CoCreateInstance(const void *clsid, void *outer, unsigned int context, const unsigned char *iid, void **object)
{
    Unknown *unknown = malloc(sizeof(Unknown));
    unknown->vtable = vtable;
    unknown->refs = 1;
    long result = QueryInterface(unknown, iid, object);
    Release(unknown);
    return result;
}
