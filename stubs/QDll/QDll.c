/* Stand-in for the Windows QDll.dll: reads iSCSI initiators ("iqn NAME" lines) and volumes (lines of
   VolumeInfo's eight fields) from the file named by QDLL_DATA. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int deviceNumber;
    char *legacyName, *venderId, *productId, *serialNumber, *lunNaa, *volPath, *nasIp;
} VolumeInfo;

static VolumeInfo vols[64];
static char *iqns[64];
static int niqns;

void echo(const char *message)
{
    printf("%s\n", message);
    fflush(stdout);
}

int sum(int a, int b)
{
    return a + b;
}

/* Reads the file; keeps the vendor's volumes, or all for NULL. */
int GetVolumesByVenderId(const char *venderId, VolumeInfo **volInfos)
{
    char line[4096];
    VolumeInfo v;
    int n = 0;
    FILE *file = fopen(getenv("QDLL_DATA") ? getenv("QDLL_DATA") : "", "r");
    if (!file)
        return -1;
    for (niqns = 0; n < 64 && niqns < 64 && fgets(line, sizeof line, file);)
        if (sscanf(line, "iqn %ms", &iqns[niqns]) == 1)
            niqns++;
        else if (sscanf(line, "%d %ms %ms %ms %ms %ms %ms %ms", &v.deviceNumber, &v.legacyName, &v.venderId, &v.productId,
                        &v.serialNumber, &v.lunNaa, &v.volPath, &v.nasIp) == 8 && (!venderId || !strcmp(v.venderId, venderId)))
            vols[n++] = v;
    fclose(file);
    *volInfos = vols;
    return n;
}

char *GetVolumePathByLunNaa(const char *lunNaa)
{
    VolumeInfo *v;
    int i = GetVolumesByVenderId(NULL, &v);
    while (i-- > 0)
        if (!strcmp(v[i].lunNaa, lunNaa))
            return strdup(v[i].volPath);
    return strdup("");
}

int GetHostIscsiInitiatorIqns(char ***hostIscsiInfos)
{
    VolumeInfo *v;
    *hostIscsiInfos = iqns;
    return GetVolumesByVenderId(NULL, &v) < 0 ? -1 : niqns;
}
