/*
 * Holds a shared string-to-integer lookup that starts null and must be assigned before any lookup.
 */
using System.Collections.Generic;

internal class StringSwitchTable
{
    internal static Dictionary<string, int> Map = null;
}
