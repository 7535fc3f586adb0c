/* Stand-in for MSVCR100.dll (the Visual C++ 2010 C runtime): a heap whose blocks all lie below 2 GiB (new/delete/malloc/free/realloc), memmove, and the UTF-16 number conversions _wtof, _itow_s and _gcvt_s. */
/*
 * Sizes are 32-bit as on Windows.  Wide text is UTF-16 (uint16_t), not
 * Linux wchar_t.  <stdlib.h> and <string.h> are deliberately not included:
 * their prototypes of malloc/free/realloc/memmove use size_t and would clash.
 * Internally everything goes through static helpers, so no call made by this
 * library can bind (through the PLT) to libc's functions of the same names.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <locale.h>
#include <pthread.h>
#include <sys/mman.h>

extern double strtod_l(const char *nptr, char **endptr, locale_t loc);

#define EINVAL_ 22
#define ERANGE_ 34

/* ------------------------------------------------------------------ heap */
/*
 * A buddy allocator over one region reserved below 2 GiB.  Every block is
 * 2^cls bytes (16-byte header included) and starts at a multiple of its size
 * from the region base; freed blocks merge with their free buddy.  The
 * header links free blocks with 32-bit addresses (the region is below 2 GiB).
 */
struct hdr {
    uint32_t next, prev;        /* free-list links (addresses), 0 = none */
    uint32_t cls;
    uint32_t magic;
};

#define MIN_CLASS 5             /* 32-byte blocks: 16 header + 16 payload */
#define MAX_CLASS 30            /* 1 GiB */
#define PURGE_CLASS 21          /* free blocks from 2 MiB up give pages back */
#define MAGIC_USED 0x4d53ab01u
#define MAGIC_FREE 0x4d53fe02u
#define LIMIT_2G ((uintptr_t)0x80000000u)

static pthread_mutex_t heap_lock = PTHREAD_MUTEX_INITIALIZER;
static char *region_lo;
static unsigned int region_cls; /* region size is 1 << region_cls */
static int region_state;        /* 0 not tried, 1 ready, -1 failed */
static uint32_t free_list[MAX_CLASS + 1];

#define H(a) ((struct hdr *)(uintptr_t)(a))
#define A(h) ((uint32_t)(uintptr_t)(h))

static void list_push(struct hdr *h, unsigned int cls)
{
    h->cls = cls;
    h->magic = MAGIC_FREE;
    h->prev = 0;
    h->next = free_list[cls];
    if (h->next)
        H(h->next)->prev = A(h);
    free_list[cls] = A(h);
}

static void list_remove(struct hdr *h)
{
    if (h->prev)
        H(h->prev)->next = h->next;
    else
        free_list[h->cls] = h->next;
    if (h->next)
        H(h->next)->prev = h->prev;
}

/* A region of `size` bytes ending at or below 2 GiB, or NULL.  First try a
   hint address below 1 GiB, which leaves alone x86-64's MAP_32BIT window
   (1-2 GiB: Mono puts its JIT code there); then MAP_32BIT where it exists. */
static void *map_low(size_t size)
{
    uintptr_t hint = size <= 0x30000000u ? 0x40000000u - size : 0x10000000u;
    void *p = mmap((void *)hint, size, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
    if (p != MAP_FAILED) {
        if ((uintptr_t)p + size <= LIMIT_2G)
            return p;
        munmap(p, size);        /* hint not honoured: landed too high */
    }
#if defined(__x86_64__) && defined(MAP_32BIT)
    p = mmap(NULL, size, PROT_READ | PROT_WRITE,
             MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_32BIT, -1, 0);
    if (p != MAP_FAILED) {
        if ((uintptr_t)p + size <= LIMIT_2G)
            return p;
        munmap(p, size);
    }
#endif
    return NULL;
}

/* Called with heap_lock held. */
static int region_ready(void)
{
    unsigned int cls;
    if (region_state == 0) {
        region_state = -1;
        for (cls = 30; cls >= 26; cls--) {      /* 1 GiB down to 64 MiB */
            char *p = map_low((size_t)1 << cls);
            if (p) {
                region_lo = p;
                region_cls = cls;
                list_push((struct hdr *)p, cls);
                region_state = 1;
                break;
            }
        }
    }
    return region_state == 1;
}

/* Called with heap_lock held: the header of a live block of ours, or NULL. */
static struct hdr *live_header(void *p)
{
    struct hdr *h = (struct hdr *)p - 1;
    if (region_state != 1 || (char *)h < region_lo
        || (char *)h >= region_lo + ((size_t)1 << region_cls)
        || ((uintptr_t)h & 15u) != 0 || h->magic != MAGIC_USED)
        return NULL;
    return h;
}

/* Called with heap_lock held: h (of class c) keeps its lower 2^cls bytes,
   the upper halves become free blocks. */
static void split_down(struct hdr *h, unsigned int c, unsigned int cls)
{
    while (c > cls) {
        c--;
        list_push((struct hdr *)((char *)h + ((size_t)1 << c)), c);
    }
    h->cls = cls;
    h->magic = MAGIC_USED;
}

static unsigned int class_of(unsigned int size)
{
    size_t need = (size_t)size + sizeof(struct hdr);
    unsigned int cls = MIN_CLASS;
    if (size > ((size_t)1 << MAX_CLASS) - sizeof(struct hdr))
        return MAX_CLASS + 1;   /* never fits */
    while (((size_t)1 << cls) < need)
        cls++;
    return cls;
}

static void *heap_alloc(unsigned int size)
{
    unsigned int cls = class_of(size), c;
    struct hdr *h = NULL;

    pthread_mutex_lock(&heap_lock);
    if (region_ready() && cls <= region_cls) {
        for (c = cls; c <= region_cls && !free_list[c]; c++)
            ;
        if (c <= region_cls) {
            h = H(free_list[c]);
            list_remove(h);
            split_down(h, c, cls);
        }
    }
    pthread_mutex_unlock(&heap_lock);
    return h ? (void *)(h + 1) : NULL;
}

/* Called with heap_lock held. */
static void release(struct hdr *h)
{
    unsigned int c = h->cls;
    while (c < region_cls) {
        size_t off = (size_t)((char *)h - region_lo);
        struct hdr *b = (struct hdr *)(region_lo + (off ^ ((size_t)1 << c)));
        if (b->magic != MAGIC_FREE || b->cls != c)
            break;
        list_remove(b);
        if (b < h)
            h = b;
        c++;
    }
    list_push(h, c);
    if (c >= PURGE_CLASS)       /* keep the header page, drop the rest */
        madvise((char *)h + 4096, ((size_t)1 << c) - 4096, MADV_DONTNEED);
}

static void heap_free(void *p)
{
    struct hdr *h;
    if (!p)
        return;
    pthread_mutex_lock(&heap_lock);
    h = live_header(p);         /* foreign or already freed: ignored */
    if (h)
        release(h);
    pthread_mutex_unlock(&heap_lock);
}

/* Byte copy that copes with overlap.  The attribute stops gcc from turning
   the loops back into a call to memmove (which could be this very file). */
__attribute__((optimize("no-tree-loop-distribute-patterns")))
static void move_bytes(unsigned char *d, const unsigned char *s, unsigned int n)
{
    if (d == s || n == 0)
        return;
    if (d < s) {
        while (n--)
            *d++ = *s++;
    } else {
        d += n;
        s += n;
        while (n--)
            *--d = *--s;
    }
}

static void *heap_realloc(void *p, unsigned int size)
{
    struct hdr *h;
    unsigned int cls = class_of(size), old = 0;
    void *q;

    if (!p)
        return heap_alloc(size);
    if (size == 0) {            /* as the VC++ 2010 CRT: free, return NULL */
        heap_free(p);
        return NULL;
    }
    pthread_mutex_lock(&heap_lock);
    h = live_header(p);
    if (h) {
        old = h->cls;
        if (cls <= old) {       /* fits: shrink in place, free the rest */
            struct hdr *tail;
            while (old > cls) {
                old--;
                tail = (struct hdr *)((char *)h + ((size_t)1 << old));
                tail->magic = MAGIC_USED;
                tail->cls = old;
                h->cls = old;
                release(tail);
            }
        }
    }
    pthread_mutex_unlock(&heap_lock);
    if (!h)
        return NULL;            /* not a live block of this heap */
    if (cls <= old)
        return p;
    q = heap_alloc(size);
    if (!q)
        return NULL;            /* old block stays valid */
    move_bytes(q, p, (unsigned int)(((size_t)1 << old) - sizeof(struct hdr)));
    heap_free(p);
    return q;
}

void *malloc(unsigned int size) { return heap_alloc(size); }
void *new(unsigned int size) { return heap_alloc(size); }
void free(void *p) { heap_free(p); }
void delete(void *p) { heap_free(p); }
void *realloc(void *p, unsigned int size) { return heap_realloc(p, size); }

void *memmove(void *dst, const void *src, unsigned int n)
{
    move_bytes(dst, src, n);
    return dst;
}

/* ------------------------------------------------------ number conversion */

static locale_t c_locale;
static pthread_once_t c_locale_once = PTHREAD_ONCE_INIT;

static void make_c_locale(void)
{
    c_locale = newlocale(LC_ALL_MASK, "C", (locale_t)0);
}

static locale_t get_c_locale(void)
{
    pthread_once(&c_locale_once, make_c_locale);
    return c_locale;
}

/* The leading number of the text, read in the "C" locale; 0 when there is none. */
double _wtof(const uint16_t *s)
{
    char buf[128];
    unsigned int n = 0;
    locale_t loc = get_c_locale();
    while (s[n] != 0 && s[n] < 128 && n < sizeof buf - 1) {
        buf[n] = (char)s[n];
        n++;
    }
    buf[n] = 0;
    return loc ? strtod_l(buf, NULL, loc) : 0.0;
}

int _itow_s(int value, uint16_t *buffer, unsigned int sizeInCharacters, int radix)
{
    char tmp[40];               /* digits in reverse order */
    unsigned int u, n = 0, i, neg = 0;

    if (!buffer || sizeInCharacters == 0)
        return EINVAL_;
    buffer[0] = 0;
    if (radix < 2 || radix > 36)
        return EINVAL_;
    if (radix == 10 && value < 0) {
        neg = 1;
        u = 0u - (unsigned int)value;
    } else {
        u = (unsigned int)value;
    }
    do {
        unsigned int d = u % (unsigned int)radix;
        tmp[n++] = (char)(d < 10 ? '0' + d : 'a' + d - 10);
        u /= (unsigned int)radix;
    } while (u);
    if (neg + n + 1 > sizeInCharacters)
        return ERANGE_;
    i = 0;
    if (neg)
        buffer[i++] = '-';
    while (n)
        buffer[i++] = (uint16_t)tmp[--n];
    buffer[i] = 0;
    return 0;
}

int _gcvt_s(char *buffer, unsigned int sizeInBytes, double value, int digits)
{
    locale_t loc, old = (locale_t)0;
    int n;

    if (!buffer || sizeInBytes == 0)
        return EINVAL_;
    loc = get_c_locale();
    if (loc)
        old = uselocale(loc);   /* '.' whatever setlocale() said */
    n = snprintf(buffer, sizeInBytes, "%.*g", digits, value);
    if (loc)
        uselocale(old);
    if (n < 0 || (unsigned int)n >= sizeInBytes) {
        buffer[0] = 0;
        return ERANGE_;
    }
    return 0;
}
