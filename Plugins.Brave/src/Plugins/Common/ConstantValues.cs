using System;

namespace Plugins.Common;

/// <summary>
/// The part's hidden constants. Their table is not part of this source, so every lookup throws.
/// </summary>
public static class ConstantValues
{
    public static int ca(int id) => throw new NotSupportedException($"Hidden constant {id} is not available.");
}
