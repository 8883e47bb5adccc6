/*
 * Keeps one static string-to-integer dictionary shared across the assembly.
 */
#pragma warning disable 1591

internal class IndexStore
{
    /// <summary>
    /// Starts null, so something must assign it before use.
    /// </summary>
    internal static
System.Collections.Generic.Dictionary<string, int> Indexes;
}
