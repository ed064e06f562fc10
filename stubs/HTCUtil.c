/* Stand-in for HTCUtil.dll, the phone's backlight driver: the levels are the files power, battery,
   min and max of DEVICE_DIR (device.h). */
#include "device.h"

int HTCUtilGetOnPowerBrightnessLevel(int *value) { *value = device_read("power", 0); return 0; }
int HTCUtilGetOnBatteryBrightnessLevel(int *value) { *value = device_read("battery", 0); return 0; }
int HTCUtilSetOnPowerBrightnessLevel(int *value) { device_write("power", *value); return 0; }
int HTCUtilSetOnBatteryBrightnessLevel(int *value) { device_write("battery", *value); return 0; }
int HTCUtilGetBacklightMinBrightness(int *value) { *value = device_read("min", 0); return 0; }
int HTCUtilGetBacklightMaxBrightness(int *value) { *value = device_read("max", 10); return 0; }
