/* Stand-in for ole32.dll and oleaut32.dll, which Linux lacks: built into libole32.so and
   liboleaut32.so beside the program. There is no COM here. CoCreateInstance creates the stand-in
   class that the DirectShowLib stand-in holds for the CLSID, through the mono that runs the
   program; OleCreatePropertyFrame draws nothing and tells standard error what it would show. */
#include <stdint.h>
#include <stdio.h>

#define S_OK 0
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

/* mono's embedding functions, exported by the mono executable */
void *mono_assembly_name_new(const char *name);
void *mono_assembly_loaded(void *aname);
void *mono_assembly_get_image(void *assembly);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

int32_t CoInitialize(void *reserved)
{
    return S_OK;
}

int32_t CoCreateInstance(void *clsid, void *outer, uint32_t context, void *iid, void **object)
{
    void *assembly = mono_assembly_loaded(mono_assembly_name_new("DirectShowLib"));
    void *args[2] = { clsid, iid };
    void *klass, *method, *result, *exc = NULL;

    *object = NULL;
    if (assembly == NULL)
        return REGDB_E_CLASSNOTREG;
    klass = mono_class_from_name(mono_assembly_get_image(assembly), "DirectShowLib", "Com");
    method = klass ? mono_class_get_method_from_name(klass, "CreateInstance", 2) : NULL;
    result = method ? mono_runtime_invoke(method, NULL, args, &exc) : NULL;
    if (result != NULL && exc == NULL)
        *object = *(void **)mono_object_unbox(result);
    return *object != NULL ? S_OK : REGDB_E_CLASSNOTREG;
}

int32_t OleCreatePropertyFrame(void *owner, uint32_t x, uint32_t y, const uint16_t *caption,
                               uint32_t objects, void **object_units, uint32_t pages,
                               void *page_clsids, uint32_t lcid, uint32_t reserved, void *reserved2)
{
    fputs("OleCreatePropertyFrame: caption \"", stderr);
    for (; caption != NULL && *caption != 0; caption++)
        fputc(*caption < 128 ? *caption : '?', stderr);
    fprintf(stderr, "\", %u page(s)\n", pages);
    return S_OK;
}
