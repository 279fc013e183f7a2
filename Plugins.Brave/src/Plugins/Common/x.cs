using System;
using System.IO;

/// <summary>
/// The decoder of the part's hidden string table. It is not part of this source, so it throws.
/// </summary>
internal static class x
{
    public static Stream fv(Stream encoded) => throw new NotSupportedException("The hidden string table is not available.");
}
