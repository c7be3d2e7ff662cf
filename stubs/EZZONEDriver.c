/*
 * Stand-in for EZZONEDriver.dll, the native driver of an EZ-ZONE controller, which cannot be had
 * here. It is not the driver: it simulates one controller behind the ports it opens, so that
 * src/EZZone.cs can be called. Built by the test project as libEZZONEDriver.so, the name under
 * which Mono finds "EZZONEDriver.dll" on Linux.
 *
 * Parameters: 7001 the set point (read and write), 4001 the temperature (each read moves it one
 * step, of at most 1 degree, toward the set point), 4002 the thermocouple (61, present), 17050 the
 * units (15, Celsius). Values go as text.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PORTS 8
#define NAME_LENGTH 32
/* EZZone's StringBuilder holds 25 characters. */
#define VALUE_LENGTH 25

static char open_ports[PORTS][NAME_LENGTH];
static double temperature = 25;
static double set_point = 25;

static int find_port(const char *port)
{
    int i;
    for (i = 0; i < PORTS; i++)
        if (open_ports[i][0] != '\0' && strcmp(open_ports[i], port) == 0)
            return i;
    return -1;
}

signed char EZZONEDriver_Init(const char *port)
{
    int i;
    if (find_port(port) >= 0)
        return 1;
    for (i = 0; i < PORTS; i++)
    {
        if (open_ports[i][0] == '\0')
        {
            snprintf(open_ports[i], NAME_LENGTH, "%s", port);
            return 1;
        }
    }
    return 0;
}

signed char EZZONEDriver_Close(const char *port)
{
    int i = find_port(port);
    if (i < 0)
        return 0;
    open_ports[i][0] = '\0';
    return 1;
}

/* Returns 0 on success; a closed port or an unknown parameter leaves value as it was. */
signed char EZZONEDriver_Read(const char *port, unsigned char address, int param_id, signed char instance, char *value)
{
    double step;
    if (find_port(port) < 0)
        return 1;
    switch (param_id)
    {
    case 7001:
        snprintf(value, VALUE_LENGTH, "%.1f", set_point);
        return 0;
    case 4001:
        step = set_point - temperature;
        temperature += step > 1 ? 1 : step < -1 ? -1 : step;
        snprintf(value, VALUE_LENGTH, "%.1f", temperature);
        return 0;
    case 4002:
        snprintf(value, VALUE_LENGTH, "61");
        return 0;
    case 17050:
        snprintf(value, VALUE_LENGTH, "15");
        return 0;
    default:
        return 1;
    }
}

/* Returns 0 on success; only the set point, 7001, can be written. */
signed char EZZONEDriver_Write(const char *port, unsigned char address, int param_id, signed char instance, const char *value)
{
    char *end;
    double number;
    if (find_port(port) < 0 || param_id != 7001)
        return 1;
    number = strtod(value, &end);
    if (end == value)
        return 1;
    set_point = number;
    return 0;
}
