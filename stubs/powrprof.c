/* Stand-in for Windows' power API (powrprof): CallNtPowerInformation(SystemBatteryState) fills
   SYSTEM_BATTERY_STATE from Linux's power-supply class, /sys/class/power_supply or the folder
   that HPBATTERY_POWER_SUPPLY points at. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SystemBatteryState 5
#define STATUS_INVALID_PARAMETER ((int)0xC000000D)

typedef struct {
    uint8_t AcOnLine, BatteryPresent, Charging, Discharging, Spare1[3], Tag;
    uint32_t MaxCapacity, RemainingCapacity;
    int32_t Rate;
    uint32_t EstimatedTime, DefaultAlert1, DefaultAlert2;
} SYSTEM_BATTERY_STATE;

/* The first line of the supply's file, or "" where it has none. */
static char *Read(const char *folder, const char *supply, const char *name, char *line, int size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s/%s", folder, supply, name);
    FILE *file = fopen(path, "r");
    line[0] = 0;
    if (file)
    {
        if (!fgets(line, size, file)) line[0] = 0;
        fclose(file);
    }
    line[strcspn(line, "\n")] = 0;
    return line;
}

int CallNtPowerInformation(int level, void *input, uint32_t inputLength, SYSTEM_BATTERY_STATE *state, uint32_t outputLength)
{
    if (level != SystemBatteryState || outputLength < sizeof(SYSTEM_BATTERY_STATE)) return STATUS_INVALID_PARAMETER;
    const char *folder = getenv("HPBATTERY_POWER_SUPPLY") ? getenv("HPBATTERY_POWER_SUPPLY") : "/sys/class/power_supply";
    uint64_t full = 0, now = 0, power = 0;
    char line[256];
    memset(state, 0, sizeof *state);
    DIR *supplies = opendir(folder);
    for (struct dirent *supply; supplies && (supply = readdir(supplies));)
    {
        if (supply->d_name[0] == '.') continue;
        if (!strcmp(Read(folder, supply->d_name, "type", line, sizeof line), "Mains"))
            state->AcOnLine |= atoi(Read(folder, supply->d_name, "online", line, sizeof line)) != 0;
        else if (!strcmp(line, "Battery") && atoi(Read(folder, supply->d_name, "present", line, sizeof line)))
        {
            state->BatteryPresent = 1;
            state->Charging |= !strcmp(Read(folder, supply->d_name, "status", line, sizeof line), "Charging");
            state->Discharging |= !strcmp(line, "Discharging");
            full += strtoull(Read(folder, supply->d_name, "energy_full", line, sizeof line), NULL, 10);
            now += strtoull(Read(folder, supply->d_name, "energy_now", line, sizeof line), NULL, 10);
            power += strtoull(Read(folder, supply->d_name, "power_now", line, sizeof line), NULL, 10);
        }
    }
    if (supplies) closedir(supplies);
    state->MaxCapacity = full / 1000;
    state->RemainingCapacity = now / 1000;
    state->Rate = state->Discharging ? -(int32_t)(power / 1000) : (int32_t)(power / 1000);
    state->EstimatedTime = state->Discharging && state->Rate ? (uint64_t)state->RemainingCapacity * 3600 / -state->Rate : 0xFFFFFFFF;
    return 0;
}
