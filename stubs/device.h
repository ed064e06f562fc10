/* Stand-in helper, shared by the stand-ins of the phone's DLLs: the device's state is the folder
   named by DEVICE_DIR, one small text file a value, each holding a number. */
#include <stdio.h>
#include <stdlib.h>

static FILE *device_open(const char *name, const char *mode)
{
    char path[4096];
    const char *dir = getenv("DEVICE_DIR");
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    return fopen(path, mode);
}

static int device_read(const char *name, int missing)
{
    FILE *f = device_open(name, "r");
    int value = missing;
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
    FILE *f = device_open(name, "w");
    if (f)
    {
        fprintf(f, "%d\n", value);
        fclose(f);
    }
}
