/* Stand-in for the module's native half (C++ in the original 32-bit mixed-mode module): operator new/delete
   on an arena below 4 GB, component and attachment teardown, tag ids, the C runtime's exit. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>

#define ARENA (16u << 20)
typedef struct { uint32_t size, used, pad[2]; } hdr; /* 16 bytes keep blocks 16-aligned */
static char *base, *top;

static hdr *block_of(void *p) {
    for (char *b = base; b && b < top; b += sizeof(hdr) + ((hdr *)b)->size)
        if ((char *)p >= b + sizeof(hdr) && (char *)p < b + sizeof(hdr) + ((hdr *)b)->size) return (hdr *)b;
    return NULL;
}

void *new(unsigned n) {
    if (!base) {
#ifdef MAP_32BIT
        void *m = mmap(NULL, ARENA, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
        void *m = mmap((void *)0x10000000, ARENA, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
#endif
        if (m == MAP_FAILED || (uintptr_t)m + ARENA > 0x100000000ull) return NULL;
        base = top = m;
    }
    n = (n + 15) & ~15u;
    hdr *h = NULL;
    for (char *b = base; b < top && !h; b += sizeof(hdr) + ((hdr *)b)->size)
        if (!((hdr *)b)->used && ((hdr *)b)->size >= n) h = (hdr *)b;
    if (!h) {
        if ((size_t)(base + ARENA - top) < sizeof(hdr) + n) return NULL;
        h = (hdr *)top; h->size = n; top += sizeof(hdr) + n;
    } else if (h->size >= n + 2 * sizeof(hdr)) { /* split: the rest stays free */
        hdr *r = (hdr *)((char *)(h + 1) + n);
        r->size = h->size - n - sizeof(hdr); r->used = 0; h->size = n;
    }
    h->used = 1;
    memset(h + 1, 0, h->size);
    return h + 1;
}

void delete(void *p) {
    if (p) ((hdr *)p - 1)->used = 0;
}

void DestroyComponent(void *component) {
    static void (*gchandle_free)(uint32_t);
    hdr *h = block_of(component);
    if (!h || !h->used) return;
    int *handle = (int *)((char *)(h + 1) + 8);
    if (*handle) {
        if (!gchandle_free) gchandle_free = (void (*)(uint32_t))dlsym(RTLD_DEFAULT, "mono_gchandle_free");
        gchandle_free((uint32_t)*handle);
        *handle = 0;
    }
    h->used = 0;
}

void DestroyAttachment(void *attachment) {
    hdr *h = block_of(attachment);
    if (h) h->used = 0;
}

void *TagId(int *tag) { return (void *)(intptr_t)(tag ? tag[0] : 0); }

void _cexit(void) { fflush(NULL); }
