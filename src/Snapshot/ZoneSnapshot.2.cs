using UnityEngine;

namespace AsyncSave.Snapshot;

/// <summary>
/// The <see cref="ZoneSystem"/> sets, copied out from under the game thread.
/// </summary>
/// <remarks>
/// <see cref="FilteredKeys"/> is sized alongside <see cref="GlobalKeys"/> to hold its filtered copy.
/// </remarks>
internal static class ZoneSnapshot
{
    public static Vector2s[] Zones = new Vector2s[16384];
    public static ZoneSystem.LocationInstance[] Locations = new ZoneSystem.LocationInstance[0x2000];
    public static string[] GlobalKeys = new string[64];

    public static string[] FilteredKeys = new string[64];

    public static int ZoneCount, LocationCount, GlobalKeyCount;
    public static bool LocationsGenerated;

    /// <summary>
    /// Publishes the filled pools as a complete snapshot.
    /// </summary>
    public static volatile bool Ready;

    public static void Capture(ZoneSystem zs)
    {
        var zones = zs.m_generatedZones;
        Grow(ref Zones, zones.Count);
        zones.CopyTo(Zones, 0);
        ZoneCount = zones.Count;

        var locations = zs.m_locationInstances;
        Grow(ref Locations, locations.Count);
        locations.Values.CopyTo(Locations, 0);
        LocationCount = locations.Count;

        var keys = zs.m_globalKeys;
        Grow(ref GlobalKeys, keys.Count);
        keys.CopyTo(GlobalKeys, 0);
        GlobalKeyCount = keys.Count;

        Grow(ref FilteredKeys, keys.Count);

        LocationsGenerated = zs.LocationsGenerated;
    }

    /// <summary>
    /// Drops the readiness flag - nothing structural changes, so the pools survive for the next snapshot.
    /// </summary>
    public static void Reset() => Ready = false;

    /// <summary>
    /// Returns the pools to their initial sizes.
    /// </summary>
    public static void ReleasePools()
    {
        Ready = false;
        Zones = new Vector2s[16384];
        ZoneCount = 0;
        Locations = new ZoneSystem.LocationInstance[0x2000];
        LocationCount = 0;
        GlobalKeys = new string[64];
        GlobalKeyCount = 0;
        FilteredKeys = new string[64];
    }

    /// <summary>
    /// Pre-sizes the pools to the given counts.
    /// </summary>
    public static void Presize(int zones, int locations, int keys)
    {
        Grow(ref Zones, zones);
        Grow(ref Locations, locations);
        Grow(ref GlobalKeys, keys);
        Grow(ref FilteredKeys, keys);
    }

    private static void Grow<T>(ref T[] arr, int need)
    {
        if (arr.Length >= need) return;
        int cap = arr.Length < 16 ? 16 : arr.Length;
        while (cap < need) cap *= 2;
        arr = new T[cap];
    }
}
