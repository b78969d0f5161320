/* A stand-in for Windows' Configuration Manager (cfgmgr32.dll), so that the library runs on Linux.
 * It is not Windows' device manager: a machine is a text file, named by UNCServerName, holding one
 * device a line in depth-first order, two leading spaces a level below the root, then NAME=VALUE
 * fields separated by ';', NAME being the CM_DRP_ name without its prefix. HARDWAREID and
 * COMPATIBLEIDS are multi-strings whose entries are separated by ','; the DWORD properties are
 * decimal numbers; the rest are strings. Lines starting with '#' and blank lines are skipped.
 * Only the five functions that the library and its example call are exported. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS             0x00
#define CR_INVALID_DEVNODE     0x05
#define CR_NO_SUCH_DEVNODE     0x0D
#define CR_BUFFER_SMALL        0x1A
#define CR_INVALID_DATA        0x1F
#define CR_NO_SUCH_VALUE       0x25
#define CR_MACHINE_UNAVAILABLE 0x31
#define CR_INVALID_PROPERTY    0x35
#define MAX_PROPERTY           0x25

enum { REG_SZ = 1, REG_DWORD = 4, REG_MULTI_SZ = 7 };

static const struct { const char *name; uint32_t number; uint32_t type; } properties[] = {
    {"DEVICEDESC", 0x01, REG_SZ}, {"HARDWAREID", 0x02, REG_MULTI_SZ},
    {"COMPATIBLEIDS", 0x03, REG_MULTI_SZ}, {"CLASS", 0x08, REG_SZ}, {"CLASSGUID", 0x09, REG_SZ},
    {"MFG", 0x0C, REG_SZ}, {"UI_NUMBER", 0x11, REG_DWORD}, {"LEGACYBUSTYPE", 0x15, REG_DWORD},
    {"REMOVAL_POLICY", 0x20, REG_DWORD}, {"REMOVAL_POLICY_HW_DEFAULT", 0x21, REG_DWORD},
    {"INSTALL_STATE", 0x23, REG_DWORD},
};

typedef struct {
    int depth;
    uint32_t parent, child, sibling; /* DEVINSTs; 0 is none */
    unsigned char *value[MAX_PROPERTY + 1];
    uint32_t length[MAX_PROPERTY + 1], type[MAX_PROPERTY + 1];
} Device;

/* A DEVINST is its device's index in device[1..count]. */
typedef struct { uint32_t count; Device *device; } Machine;

static int set_property(Device *d, char *field)
{
    char *text = strchr(field, '=');
    if (!text)
        return 0;
    *text++ = '\0';
    for (size_t p = 0; p < sizeof properties / sizeof *properties; p++) {
        if (strcmp(field, properties[p].name))
            continue;
        uint32_t n = properties[p].number, type = properties[p].type, length = strlen(text) + 1;
        unsigned char *value;
        if (type == REG_DWORD) {
            char *end;
            uint32_t number = strtoul(text, &end, 10);
            if (!*text || *end)
                return 0;
            length = sizeof number;
            value = malloc(length);
            memcpy(value, &number, length);
        } else {
            length += type == REG_MULTI_SZ; /* the final null */
            value = calloc(length, 1);
            for (uint32_t i = 0; text[i]; i++)
                value[i] = type == REG_MULTI_SZ && text[i] == ',' ? '\0' : text[i];
        }
        free(d->value[n]);
        d->value[n] = value;
        d->length[n] = length;
        d->type[n] = type;
        return 1;
    }
    return 0;
}

static int add_device(Machine *m, char *line, int spaces)
{
    int depth = spaces / 2;
    uint32_t n = m->count + 1, parent = m->count;
    if (spaces % 2 || (n == 1) != (depth == 0) || (n > 1 && depth > m->device[m->count].depth + 1))
        return CR_INVALID_DATA;
    while (parent && m->device[parent].depth >= depth)
        parent = m->device[parent].parent;
    m->device = realloc(m->device, (n + 1) * sizeof *m->device);
    Device *d = memset(&m->device[n], 0, sizeof *d);
    m->count = n;
    d->depth = depth;
    d->parent = parent;
    for (char *field = strtok(line + spaces, ";"); field; field = strtok(NULL, ";"))
        if (!set_property(d, field))
            return CR_INVALID_DATA;
    if (parent) {
        uint32_t *link = &m->device[parent].child;
        while (*link)
            link = &m->device[*link].sibling;
        *link = n;
    }
    return CR_SUCCESS;
}

static void free_machine(Machine *m)
{
    for (uint32_t i = 1; i <= m->count; i++)
        for (int p = 0; p <= MAX_PROPERTY; p++)
            free(m->device[i].value[p]);
    free(m->device);
    free(m);
}

int CM_Connect_Machine(const char *UNCServerName, Machine **phMachine)
{
    FILE *file = UNCServerName ? fopen(UNCServerName, "r") : NULL;
    if (!file)
        return CR_MACHINE_UNAVAILABLE;
    Machine *m = calloc(1, sizeof *m);
    char *line = NULL;
    size_t size = 0;
    int result = CR_SUCCESS;
    while (result == CR_SUCCESS && getline(&line, &size, file) != -1) {
        line[strcspn(line, "\r\n")] = '\0';
        int spaces = strspn(line, " ");
        if (line[0] != '#' && line[spaces])
            result = add_device(m, line, spaces);
    }
    free(line);
    fclose(file);
    if (result != CR_SUCCESS) {
        free_machine(m);
        return result;
    }
    *phMachine = m;
    return CR_SUCCESS;
}

static int find(Machine *m, uint32_t dnDevInst, Device **d)
{
    if (!m)
        return CR_MACHINE_UNAVAILABLE;
    if (dnDevInst < 1 || dnDevInst > m->count)
        return CR_INVALID_DEVNODE;
    *d = &m->device[dnDevInst];
    return CR_SUCCESS;
}

int CM_Locate_DevNode_Ex(uint32_t *pdnDevInst, const char *pDeviceID, uint32_t ulFlags, Machine *hMachine)
{
    if (!hMachine)
        return CR_MACHINE_UNAVAILABLE;
    if ((pDeviceID && *pDeviceID) || !hMachine->count) /* only the root can be located */
        return CR_NO_SUCH_DEVNODE;
    *pdnDevInst = 1;
    return CR_SUCCESS;
}

static int follow(uint32_t *pdnDevInst, uint32_t dnDevInst, Machine *hMachine, int sibling)
{
    Device *d;
    int result = find(hMachine, dnDevInst, &d);
    if (result != CR_SUCCESS)
        return result;
    uint32_t next = sibling ? d->sibling : d->child;
    if (!next)
        return CR_NO_SUCH_DEVNODE;
    *pdnDevInst = next;
    return CR_SUCCESS;
}

int CM_Get_Child_Ex(uint32_t *pdnDevInst, uint32_t dnDevInst, uint32_t ulFlags, Machine *hMachine)
{
    return follow(pdnDevInst, dnDevInst, hMachine, 0);
}

int CM_Get_Sibling_Ex(uint32_t *pdnDevInst, uint32_t dnDevInst, uint32_t ulFlags, Machine *hMachine)
{
    return follow(pdnDevInst, dnDevInst, hMachine, 1);
}

int CM_Get_DevNode_Registry_Property_Ex(uint32_t dnDevInst, uint32_t ulProperty, uint32_t *pulRegDataType,
                                        void *Buffer, uint32_t *pulLength, uint32_t ulFlags, Machine *hMachine)
{
    Device *d;
    int result = find(hMachine, dnDevInst, &d);
    if (result != CR_SUCCESS)
        return result;
    if (ulProperty < 1 || ulProperty > MAX_PROPERTY)
        return CR_INVALID_PROPERTY;
    if (!d->value[ulProperty])
        return CR_NO_SUCH_VALUE;
    uint32_t length = d->length[ulProperty];
    if (*pulLength < length) {
        *pulLength = length;
        return CR_BUFFER_SMALL;
    }
    memcpy(Buffer, d->value[ulProperty], length);
    *pulLength = length;
    if (pulRegDataType)
        *pulRegDataType = d->type[ulProperty];
    return CR_SUCCESS;
}
