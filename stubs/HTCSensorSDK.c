/* Stand-in for HTCSensorSDK.dll, the phone's sensor driver: a reading's Luminance is the file light
   of DEVICE_DIR (device.h). */
#include <stdint.h>
#include "device.h"

struct HTCLightSensorData
{
    int Reserved0;
    unsigned char Luminance;
};

void *HTCSensorOpen(unsigned int sensor) { return (void *)(uintptr_t)(sensor + 1); }

int HTCSensorGetDataOutput(void *handle, struct HTCLightSensorData *data)
{
    data->Reserved0 = 0;
    data->Luminance = (unsigned char)device_read("light", 0);
    return 0;
}

int HTCSensorClose(void *handle) { return 0; }
