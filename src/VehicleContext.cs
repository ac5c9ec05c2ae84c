/*
 * Holds a driver and a traffic flag separately for each thread.
 */
using System;

namespace HoleBuffs;

internal static class VehicleContext
{
    [ThreadStatic]
    internal static PlayerInfo Driver;

    [ThreadStatic]
    internal static bool Traffic;
}
