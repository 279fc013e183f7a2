// Stand-in for the JumpList library (not served here): reads the DestList stream of an
// .automaticDestinations-ms compound file through OpenMcdf. Only what the plug-ins call.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    /// <summary>One recent item of an automatic jump list.</summary>
    public class DestListEntry
    {
        public string Path { get; init; }
        public DateTimeOffset LastModified { get; init; }
    }

    /// <summary>An automatic jump list: the entries of its DestList stream.</summary>
    public class AutomaticDestination
    {
        // DestList header: version, entry count, pinned count, then fields that are not read.
        private const int HeaderSize = 32;
        // Each entry: checksum, four object ids, host name, entry number and access count, then
        // the last modification time (FILETIME) at 100 and the path's length in characters.
        private const int LastModifiedOffset = 100;
        private const int Version1PathLengthOffset = 112;
        private const int PathLengthOffset = 128;

        public IReadOnlyList<DestListEntry> DestListEntries { get; }

        public AutomaticDestination(string sourceFile)
        {
            byte[] destList;
            using (var root = RootStorage.OpenRead(sourceFile))
            using (var stream = root.OpenStream("DestList"))
            {
                destList = new byte[stream.Length];
                stream.ReadExactly(destList);
            }

            var version = BitConverter.ToInt32(destList, 0);
            var count = BitConverter.ToInt32(destList, 4);
            // Version 1 entries end with the path; later versions have four more bytes after it.
            var pathLengthOffset = version == 1 ? Version1PathLengthOffset : PathLengthOffset;
            var trailer = version == 1 ? 0 : 4;

            var entries = new List<DestListEntry>();
            var offset = HeaderSize;
            for (var i = 0; i < count; i++)
            {
                var pathLength = BitConverter.ToUInt16(destList, offset + pathLengthOffset);
                entries.Add(new DestListEntry
                {
                    LastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(destList, offset + LastModifiedOffset)),
                    Path = Encoding.Unicode.GetString(destList, offset + pathLengthOffset + 2, pathLength * 2)
                });
                offset += pathLengthOffset + 2 + pathLength * 2 + trailer;
            }

            DestListEntries = entries;
        }
    }
}
