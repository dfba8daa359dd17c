/*
 * Holds one shared static string-to-int dictionary, which stays null until assigned.
 */
using System.Collections.Generic;

internal class StringLookup
{
   internal static Dictionary<string, int> Map;
}
