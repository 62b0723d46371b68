/* Stand-in for the type library calls of Windows' OLE Automation (oleaut32.dll), which Linux
   lacks. LoadTypeLib reads a type library in the MSFT format that MIDL and widl write;
   RegisterTypeLib and UnRegisterTypeLib write and remove its registration under ClassesRoot of
   Mono's registry store (the folder MONO_REGISTRY_PATH names, else Mono's machine store).
   The file is read as little-endian, as on every host Mono runs this tool on. */
#define _XOPEN_SOURCE 700
#include <ftw.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef WCHAR *BSTR;
typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { GUID guid; int32_t lcid, syskind; uint16_t major, minor, flags; } TLIBATTR;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define TYPE_E_REGISTRYACCESS ((HRESULT)0x8002801C)
#define TYPE_E_CANTLOADLIBRARY ((HRESULT)0x80029C4A)

typedef struct {
    void **vtable;
    int references;
    TLIBATTR attributes;
    char *name, *docString, *helpFile;
    int32_t helpContext;
} TypeLib;

static char *ToUtf8(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    size_t inLeft = 2 * length, outLeft = 4 * length + 1;
    char *in = (char *)text, *result = calloc(outLeft, 1), *out = result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    iconv(converter, &in, &inLeft, &out, &outLeft);
    iconv_close(converter);
    return result;
}

/* A BSTR of single-byte text: its byte length, the UTF-16 units and a 0, handed out after the
   length, so that Mono's free() of the address 4 bytes before it frees the whole. */
static BSTR ToBstr(const char *text)
{
    if (!text)
        return NULL;
    uint32_t length = strlen(text);
    uint32_t *block = malloc(4 + 2 * length + 2);
    *block = 2 * length;
    BSTR result = (BSTR)(block + 1);
    for (uint32_t i = 0; i <= length; i++)
        result[i] = (unsigned char)text[i];
    return result;
}

static HRESULT QueryInterface(TypeLib *this, const GUID *iid, void **out)
{
    static const uint8_t comTail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    /* IUnknown {00000000-0000-0000-C000-000000000046} and ITypeLib {00020402-0000-0000-C000-000000000046} */
    if ((iid->data1 != 0 && iid->data1 != 0x00020402) || iid->data2 || iid->data3 || memcmp(iid->data4, comTail, 8)) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = this;
    this->references++;
    return 0;
}

static uint32_t AddRef(TypeLib *this)
{
    return ++this->references;
}

static uint32_t Release(TypeLib *this)
{
    if (--this->references)
        return this->references;
    free(this->name);
    free(this->docString);
    free(this->helpFile);
    free(this);
    return 0;
}

static HRESULT GetLibAttr(TypeLib *this, TLIBATTR **out)
{
    *out = &this->attributes;
    return 0;
}

static HRESULT GetDocumentation(TypeLib *this, int32_t index, BSTR *name, BSTR *docString, uint32_t *helpContext, BSTR *helpFile)
{
    if (index != -1)
        return E_NOTIMPL;
    if (name)
        *name = ToBstr(this->name);
    if (docString)
        *docString = ToBstr(this->docString);
    if (helpContext)
        *helpContext = this->helpContext;
    if (helpFile)
        *helpFile = ToBstr(this->helpFile);
    return 0;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

/* In the order of ITypeLib: GetTypeInfoCount, GetTypeInfo, GetTypeInfoType, GetTypeInfoOfGuid,
   GetLibAttr, GetTypeComp, GetDocumentation, IsName, FindName, ReleaseTLibAttr. */
static void *TypeLibVtable[] = {
    QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    GetLibAttr, NotImplemented, GetDocumentation, NotImplemented, NotImplemented, NotImplemented
};

static int32_t ReadInt(const unsigned char *data, long size, long offset)
{
    int32_t value = -1;
    if (offset >= 0 && offset + 4 <= size)
        memcpy(&value, data + offset, 4);
    return value;
}

/* Copies length single-byte chars at offset, or gives NULL when they lie outside the file. */
static char *ReadText(const unsigned char *data, long size, long offset, long length)
{
    if (offset < 0 || offset + length > size)
        return NULL;
    char *text = malloc(length + 1);
    memcpy(text, data + offset, length);
    text[length] = 0;
    return text;
}

/* An entry of the string table (a 2-byte length, then the chars), NULL for the offset -1. */
static char *ReadString(const unsigned char *data, long size, long table, int32_t offset)
{
    if (offset == -1 || table + offset < 0 || table + offset + 2 > size)
        return NULL;
    return ReadText(data, size, table + offset + 2, data[table + offset] | data[table + offset + 1] << 8);
}

HRESULT LoadTypeLib(const WCHAR *fileName, TypeLib **out)
{
    *out = NULL;
    char *path = ToUtf8(fileName);
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file)
        return TYPE_E_CANTLOADLIBRARY;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    rewind(file);
    unsigned char *data = malloc(size > 0 ? size : 1);
    if (size <= 0 || fread(data, 1, size, file) != (size_t)size)
        size = 0;
    fclose(file);

    int32_t varFlags = ReadInt(data, size, 0x14), typeInfoCount = ReadInt(data, size, 0x20);
    long segments = 0x54 + (varFlags & 0x100 ? 4 : 0) + 4L * typeInfoCount;
    long guids = ReadInt(data, size, segments + 5 * 16), names = ReadInt(data, size, segments + 7 * 16);
    long strings = ReadInt(data, size, segments + 8 * 16);
    long guid = guids + ReadInt(data, size, 0x08), name = names + ReadInt(data, size, 0x38);
    TypeLib *lib = NULL;
    if (ReadInt(data, size, 0) == 0x5446534D && typeInfoCount >= 0 && segments + 15 * 16 <= size && guid >= 0 && guid + 16 <= size
        && name >= 0 && name + 12 <= size && (lib = calloc(1, sizeof *lib))) {
        lib->vtable = TypeLibVtable;
        lib->references = 1;
        memcpy(&lib->attributes.guid, data + guid, 16);
        lib->attributes.lcid = ReadInt(data, size, 0x0C);
        lib->attributes.syskind = varFlags & 0xF;
        lib->attributes.major = ReadInt(data, size, 0x18) & 0xFFFF;
        lib->attributes.minor = ReadInt(data, size, 0x18) >> 16 & 0xFFFF;
        lib->attributes.flags = ReadInt(data, size, 0x1C);
        lib->name = ReadText(data, size, name + 12, data[name + 8]);
        lib->docString = ReadString(data, size, strings, ReadInt(data, size, 0x24));
        lib->helpContext = ReadInt(data, size, 0x2C);
        lib->helpFile = ReadString(data, size, strings, ReadInt(data, size, 0x3C));
    }
    free(data);
    *out = lib;
    return lib ? 0 : TYPE_E_CANTLOADLIBRARY;
}

/* The folder of the key TypeLib\{guid}\{major}.{minor}, in hex as Windows names it, in lower
   case as Mono keeps its keys, and the name of its subkey {lcid}\win32 (win64 for syskind 3). */
static void GetKeys(char *key, char *platform, const GUID *g, uint16_t major, uint16_t minor, int32_t lcid, int32_t syskind)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    snprintf(key, 4096, "%s/ClassesRoot/typelib/{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}/%x.%x", store ? store : "/etc/mono/registry",
        g->data1, g->data2, g->data3, g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7], major, minor);
    sprintf(platform, "%x/%s", lcid, syskind == 3 ? "win64" : "win32");
}

/* Creates the key (a folder, with its parents) under parent and gives it its default value. */
static int WriteKey(const char *parent, const char *name, const char *value)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", parent, name);
    for (char *slash = strchr(path + 1, '/'); ; slash = strchr(slash + 1, '/')) {
        if (slash)
            *slash = 0;
        mkdir(path, 0755);
        if (!slash)
            break;
        *slash = '/';
    }
    if (!value)
        return 0;
    strcat(path, "/values.xml");
    FILE *file = fopen(path, "w");
    if (!file)
        return -1;
    fputs("<values>\n<value name=\"\" type=\"string\">", file);
    for (const char *c = value; *c; c++) {
        switch (*c) {
        case '&': fputs("&amp;", file); break;
        case '<': fputs("&lt;", file); break;
        case '>': fputs("&gt;", file); break;
        case '"': fputs("&quot;", file); break;
        default: fputc(*c, file);
        }
    }
    fputs("</value>\n</values>\n", file);
    return fclose(file);
}

HRESULT RegisterTypeLib(TypeLib *lib, BSTR fullPath, BSTR helpDir)
{
    TLIBATTR *attributes = &lib->attributes;
    char key[4096], platform[64], flags[16];
    GetKeys(key, platform, &attributes->guid, attributes->major, attributes->minor, attributes->lcid, attributes->syskind);
    sprintf(flags, "%u", attributes->flags);
    char *path = ToUtf8(fullPath), *help = helpDir ? ToUtf8(helpDir) : NULL;
    int failed = WriteKey(key, "", lib->docString) | WriteKey(key, platform, path) | WriteKey(key, "flags", flags)
        | (help ? WriteKey(key, "helpdir", help) : 0);
    free(path);
    free(help);
    return failed ? TYPE_E_REGISTRYACCESS : 0;
}

static int RemoveEntry(const char *path, const struct stat *status, int type, struct FTW *walk)
{
    return remove(path);
}

HRESULT UnRegisterTypeLib(GUID *libId, uint16_t major, uint16_t minor, int32_t lcid, int32_t syskind)
{
    char key[4096], platform[64], path[4200];
    struct stat status;
    GetKeys(key, platform, libId, major, minor, lcid, syskind);
    snprintf(path, sizeof path, "%s/%s", key, platform);
    if (stat(path, &status) || nftw(key, RemoveEntry, 16, FTW_DEPTH | FTW_PHYS))
        return TYPE_E_REGISTRYACCESS;
    return 0;
}
