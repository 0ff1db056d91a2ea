/* Stand-in for the vendor's ishcontroller.dll, modelled on IshController's calls. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FLASH 0x100000u

typedef uint8_t u8;
typedef uint16_t u16;
typedef uint32_t u32;
typedef uint64_t u64;
typedef struct { u8 *data; u64 size; } Memory;
/* An item's first 8 bytes are its block header. */
typedef struct Item { u16 type, id; u32 size; u8 *data; struct Item *next; } Item;
typedef struct { char name[4]; u32 start, end, first, last; } Part;
typedef struct { u32 version, active, size, count; Part parts[]; } Psdt;
typedef struct { u8 flash[FLASH]; Item *items; Psdt *psdt; } Ish;

static Ish *current;

Memory *CreateMemory(void) { return calloc(1, sizeof(Memory)); }
u8 *GetIshMemoryData(Memory *m) { return m->data; }
void ReleaseIshMemory(Memory *m) { free(m->data); free(m); }

void initByteToWrite(Memory *m, u64 size)
{
    free(m->data);
    m->data = calloc(size + 1, 1);
    m->size = size;
}

void copyByteToBuff(Memory *m, u8 *b, int offset)
{
    if ((u64)offset < m->size) m->data[offset] = *b;
}

int GetCheckSum(Memory *m, u32 *r, u64 length)
{
    *r = 0;
    if (length > m->size) return 0;
    for (u64 i = 0; i < length; i++) *r += m->data[i];
    return 1;
}

u32 initVirtualFlashMemory(Ish *h) { h->psdt = NULL; memset(h->flash, 0xFF, FLASH); return FLASH; }
Ish *OpenIsh(void) { current = calloc(1, sizeof(Ish)); initVirtualFlashMemory(current); return current; }

int TerminateISH(Ish *h)
{
    if (!h) return 0;
    for (Item *i = h->items, *next; i; i = next) { next = i->next; free(i->data); free(i); }
    h->items = NULL;
    return 1;
}

Ish *Close_Ish(Ish *h)
{
    TerminateISH(h);
    if (current == h) current = NULL;
    free(h);
    return NULL;
}

static Item **find(Ish *h, u16 type, u16 id)
{
    Item **p = &h->items;
    while (*p && ((*p)->type != type || (*p)->id != id)) p = &(*p)->next;
    return p;
}

static void keep(Ish *h, u16 type, u16 id, const u8 *data, u32 size)
{
    Item **p = find(h, type, id);
    if (!*p) *p = calloc(1, sizeof(Item));
    **p = (Item){ type, id, size, realloc((*p)->data, size + 1), (*p)->next };
    memcpy((*p)->data, data, size);
}

void WriteISH(Ish *h, Memory *m, u16 type, u16 id, u64 size) { keep(h, type, id, m->data, size); }

void ReadISH(Ish *h, u16 type, u16 id, u8 **data, u64 *size)
{
    Item *i = *find(h, type, id);
    *data = i ? i->data : NULL;
    *size = i ? i->size : 0;
}

void ReadVitualMemory(Ish *h, u32 start, u32 end, u8 **out) { *out = start < end && end <= FLASH ? h->flash + start : NULL; }

void EraseVirtualMemory(Ish *h, u32 start, u32 end) { if (start < end && end <= FLASH) memset(h->flash + start, 0xFF, end - start); }

static u32 partitions(Ish *h) { return h->psdt ? h->psdt->count : 0; }

static Part *partition(Ish *h, const char *name)
{
    for (u32 i = 0; i < partitions(h); i++)
        if (!strncmp(name, h->psdt->parts[i].name, 4) && !name[4]) return &h->psdt->parts[i];
    return NULL;
}

static Part *wide_partition(Ish *h, const u16 *name)
{
    char s[6] = { 0 };
    for (int i = 0; i < 5 && name[i]; i++) s[i] = (char)name[i];
    return partition(h, s);
}

/* A partition's block, if in the flash: u32 version, u32 count, the items. */
static u32 *block(Ish *h, const Part *e)
{
    return e && (u64)e->start + 8 <= e->end && e->end <= FLASH ? (u32 *)(h->flash + e->start) : NULL;
}

void PutPSDTInMemory(Ish *h, const char *file, u32 base_address)
{
    FILE *f = fopen(file, "r");
    Psdt *p = (Psdt *)(h->flash + base_address);
    if (!f) return;
    fscanf(f, "%i %i %i", &p->version, &p->active, &p->size);
    p->count = 0;
    for (Part *e = p->parts; fscanf(f, " %4c %i %i %i %i", e->name, &e->start, &e->end, &e->first, &e->last) == 5; e++)
        p->count++;
    fclose(f);
    h->psdt = p;
}

void read_psdt_header(Ish *h, u64 *version, u64 *active, u64 *size)
{
    Psdt none = { 0 }, *p = h->psdt ? h->psdt : &none;
    *version = p->version;
    *active = p->active;
    *size = p->size;
}

void read_partition(Ish *h, void (*add)(u16), u64 *start, u64 *end, const char *name, u64 baseaddress)
{
    Part *e = partition(h, name);
    *start = e ? baseaddress + e->start : 0;
    *end = e ? baseaddress + e->end : 0;
    for (u64 t = e ? e->first : 1; e && t <= e->last; t++) add(t);
}

void read_psdt(Ish *h, void (*add)(u16), u64 *cs, u64 *ce, u64 *ss, u64 *se, u64 *ts, u64 *te, u64 *us, u64 *ue, u64 baseaddress)
{
    read_partition(h, add, cs, ce, "CPLG", baseaddress);
    read_partition(h, add, ss, se, "SECP", baseaddress);
    read_partition(h, add, ts, te, "TUNE", baseaddress);
    read_partition(h, add, us, ue, "UCLA", baseaddress);
}

int get_psdt_location(Ish *h, const u16 *section, u32 *start, u32 *end)
{
    Part *e = wide_partition(h, section);
    *start = e ? e->start : 0;
    *end = e ? e->end : 0;
    return e != NULL;
}

int is_in_section(Ish *h, u32 type, const u16 *section)
{
    Part *e = wide_partition(h, section);
    return e && e->first <= type && type <= e->last;
}

void initDefaultISHHeaderPartition(Ish *h, u32 start) { memcpy(h->flash + start, (u32[]){ 1, 0 }, 8); }

void BuildDefaultISHHeaders(Ish *h)
{
    for (u32 i = 0; i < partitions(h); i++) initDefaultISHHeaderPartition(h, h->psdt->parts[i].start);
}

void SetBlockISHVersion(Ish *h, u64 blockAddress, u64 baseaddress, int version) { *(u32 *)(h->flash + blockAddress - baseaddress) = version; }

void EraseCodeplugVirtualMemory(Ish *h)
{
    Part *e = partition(h, "CPLG");
    if (e) EraseVirtualMemory(h, e->start, e->end);
}

void WriteAllISH(void)
{
    Ish *h = current;
    for (u32 i = 0; h && i < partitions(h); i++)
    {
        Part *e = &h->psdt->parts[i];
        u32 *b = block(h, e), at = e->start + 8, count = 0;
        for (Item *t = h->items; b && t; t = t->next)
        {
            if (t->type < e->first || t->type > e->last || (u64)at + 8 + t->size > e->end) continue;
            memcpy(h->flash + at, t, 8);
            memcpy(h->flash + at + 8, t->data, t->size);
            at += 8 + t->size;
            count++;
        }
        if (b) b[1] = count;
    }
}

void ReadAllIsh(Ish *h, const u16 *section)
{
    Part *e = wide_partition(h, section);
    u32 *b = block(h, e), at = b ? e->start + 8 : 0;
    Item head;
    for (u32 n = b ? b[1] : 0; n > 0 && at + 8 <= e->end; n--, at += 8 + head.size)
    {
        memcpy(&head, h->flash + at, 8);
        if ((u64)at + 8 + head.size > e->end) break;
        keep(h, head.type, head.id, h->flash + at + 8, head.size);
    }
}

void PutCodeplugInMemory(Ish *h, const char *file, const char *section, int srcIshVersion)
{
    Part *e = partition(h, section);
    u32 *b = block(h, e);
    FILE *f = b ? fopen(file, "rb") : NULL;
    if (!f) return;
    fread(b, 1, e->end - e->start, f);
    fclose(f);
    b[0] = srcIshVersion;
}

int64_t WriteIshToSrec(Ish *h, const char *file, const char *section)
{
    Part *e = partition(h, section);
    FILE *f = block(h, e) ? fopen(file, "w") : NULL;
    if (!f) return -1;
    for (u32 a = e->start; a < e->end; a += 32)
    {
        u32 n = e->end - a < 32 ? e->end - a : 32;
        u8 sum = n + 5 + (a >> 24) + (a >> 16) + (a >> 8) + a;
        fprintf(f, "S3%02X%08X", n + 5, a);
        for (u32 i = a; i < a + n; i++) { fprintf(f, "%02X", h->flash[i]); sum += h->flash[i]; }
        fprintf(f, "%02X\n", (u8)~sum);
    }
    fputs("S70500000000FA\n", f);
    fclose(f);
    return e->end - e->start;
}
