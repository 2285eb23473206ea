/* Stand-in, off Windows, for gdi32 AddFontMemResourceEx (the Companion's Brand registers its embedded fonts with it before it
 * loads them into a PrivateFontCollection). ATLAS.dll.config / ATLAS.exe.config maps that one gdi32 entry here; Mono's
 * libgdiplus lacks it. Windows runs the real call.
 *
 * On Windows the call makes the process's memory fonts usable. Mono's libgdiplus (the pango build these machines have) cannot
 * use a private font collection: it sets each collection's pango font map up before any font is added, so a family of a
 * PrivateFontCollection is found by name but draws every glyph as an empty box. The stand-in therefore points
 * libgdiplus's pango_fc_font_map_set_config at one that keeps pango on the system fontconfig: private families then resolve
 * like installed ones, and the brand fonts (TrueType) render with fontconfig's fallback face. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

static void system_config(void *map, void *config) {
    void *pango = dlopen("libpangoft2-1.0.so.0", RTLD_LAZY);
    void (*set)(void *, void *) = pango ? (void (*)(void *, void *))dlsym(pango, "pango_fc_font_map_set_config") : NULL;
    if (set) set(map, NULL);
}

/* Rewrites the library's PLT slot for the named function. */
static void redirect(const char *library, const char *name, void *function) {
    struct link_map *map;
    void *handle = dlopen(library, RTLD_LAZY);
    if (!handle || dlinfo(handle, RTLD_DI_LINKMAP, &map) != 0) return;
    ElfW(Rela) *slots = NULL; ElfW(Sym) *symbols = NULL; const char *names = NULL; size_t size = 0;
    for (ElfW(Dyn) *d = map->l_ld; d->d_tag != DT_NULL; d++) {
        ElfW(Addr) at = d->d_un.d_ptr < map->l_addr ? d->d_un.d_ptr + map->l_addr : d->d_un.d_ptr;
        if (d->d_tag == DT_JMPREL) slots = (ElfW(Rela) *)at;
        else if (d->d_tag == DT_SYMTAB) symbols = (ElfW(Sym) *)at;
        else if (d->d_tag == DT_STRTAB) names = (const char *)at;
        else if (d->d_tag == DT_PLTRELSZ) size = d->d_un.d_val;
    }
    for (size_t i = 0; slots && symbols && names && i < size / sizeof *slots; i++) {
        if (strcmp(names + symbols[ELF64_R_SYM(slots[i].r_info)].st_name, name) != 0) continue;
        void **slot = (void **)(map->l_addr + slots[i].r_offset);
        long page = sysconf(_SC_PAGESIZE);
        mprotect((void *)((ElfW(Addr))slot & ~(page - 1)), page, PROT_READ | PROT_WRITE);
        *slot = function;
    }
}

void *AddFontMemResourceEx(void *data, unsigned int length, void *reserved, unsigned int *count) {
    redirect("libgdiplus.so.0", "pango_fc_font_map_set_config", (void *)system_config);
    if (count) *count = 1;
    return data;
}
