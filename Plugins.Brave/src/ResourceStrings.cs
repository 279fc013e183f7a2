using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>
/// Looks up strings by numeric id from an embedded resource table that is loaded once, on first
/// use.
/// </summary>
internal static class ResourceStrings
{
    public static string GetString(int id)
    {
        return ResourceStore.Instance.GetEntry(id);
    }

    public static string UnscrambleText(int key)
    {
        var test = new[] { '\u00d6', '\u00c9', '\u00f7', '\u00f3', '\u00ec' };
        for (var i = test.Length; (i -= 1) >= 0; test[i] ^= (char)(130 ^ key)) ;
        return new string(test);
    }

    private sealed class ResourceStore
    {
        private static readonly StringDecoder Decoder = UnscrambleText;
        public static readonly ResourceStore Instance = new ResourceStore();

        private readonly Dictionary<int, string> StringTable;

        private ResourceStore()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stringsStream = x.fv(assembly.GetManifestResourceStream(Decoder(0)));
            using var reader = new BinaryReader(stringsStream);
            var streamLength = stringsStream.Length;
            // Fill the dictionary with the strings from a resource file
            StringTable = new Dictionary<int, string>();
            while (stringsStream.Position < streamLength)
            {
                // The id is derived from each string's stream offset. At offset 0, (0 + 64) ^
                // 34787 = 34723. Reordering the resource changes every id. Duplicate offsets
                // cannot occur, so Add never throws for a repeated key.
                StringTable.Add(((int)stringsStream.Position + 64) ^ 34787, reader.ReadString());
            }
        }

        public string GetEntry(int id)
        {
            // An unknown id throws KeyNotFoundException and does not return null.
            return StringTable[id];
        }
    }

    private delegate string StringDecoder(int key);
}
