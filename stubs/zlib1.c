/* Stand-in for zlib1.dll (zlib built for Windows, where uLong is 32 bits): compress2, compressBound and uncompress with 32-bit lengths, handed on to the system's libz.so.1, whose uLong is 64 bits. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>

typedef int (*compress2_fn)(unsigned char *, unsigned long *, const unsigned char *, unsigned long, int);
typedef unsigned long (*compressBound_fn)(unsigned long);
typedef int (*uncompress_fn)(unsigned char *, unsigned long *, const unsigned char *, unsigned long);

static compress2_fn real_compress2;
static compressBound_fn real_compressBound;
static uncompress_fn real_uncompress;
static pthread_once_t zlib_once = PTHREAD_ONCE_INIT;

/* Looked up on libz's own handle, never by name in the global scope, where these functions are found
   first. RTLD_DEEPBIND keeps libz's inner calls inside libz, since Mono loads this library RTLD_GLOBAL. */
static void load_zlib(void)
{
    void *z = dlopen("libz.so.1", RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
    if (!z)
        return;
    real_compress2 = (compress2_fn)dlsym(z, "compress2");
    real_compressBound = (compressBound_fn)dlsym(z, "compressBound");
    real_uncompress = (uncompress_fn)dlsym(z, "uncompress");
}

int compress2(unsigned char *dest, unsigned int *destLen, const unsigned char *source, unsigned int sourceLen, int level)
{
    unsigned long len = *destLen;
    int result;
    pthread_once(&zlib_once, load_zlib);
    if (!real_compress2)
        return -2; /* Z_STREAM_ERROR */
    result = real_compress2(dest, &len, source, sourceLen, level);
    *destLen = (unsigned int)len;
    return result;
}

unsigned int compressBound(unsigned int sourceLen)
{
    pthread_once(&zlib_once, load_zlib);
    return real_compressBound ? (unsigned int)real_compressBound(sourceLen) : 0u;
}

int uncompress(unsigned char *dest, unsigned int *destLen, const unsigned char *source, unsigned int sourceLen)
{
    unsigned long len = *destLen;
    int result;
    pthread_once(&zlib_once, load_zlib);
    if (!real_uncompress)
        return -2; /* Z_STREAM_ERROR */
    result = real_uncompress(dest, &len, source, sourceLen);
    *destLen = (unsigned int)len;
    return result;
}
