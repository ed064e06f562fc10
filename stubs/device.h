/* Stand-in helper, shared by the stand-ins of the phone's DLLs: the device's state is the folder
   named by DEVICE_DIR, one small text file a value, each holding a number. */
#include <stdio.h>
#include <stdlib.h>

static int device_read(const char *name, int missing)
{
    char path[4096];
    const char *dir = getenv("DEVICE_DIR");
    int value = missing;
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    f = fopen(path, "r");
    if (f)
    {
        if (fscanf(f, "%d", &value) != 1)
            value = missing;
        fclose(f);
    }
    return value;
}

static void device_write(const char *name, int value)
{
    char path[4096];
    const char *dir = getenv("DEVICE_DIR");
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    f = fopen(path, "w");
    if (f)
    {
        fprintf(f, "%d\n", value);
        fclose(f);
    }
}
