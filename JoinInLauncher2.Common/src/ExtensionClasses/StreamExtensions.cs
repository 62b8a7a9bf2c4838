/*
 * Reads a stream into text or into a separate in-memory copy. GetString decodes the bytes with
 * Encoding.Default. An unreadable stream gives an empty string, and so does a seekable stream of
 * length zero. CloneStream copies byte by byte into a MemoryStream and rewinds it to position 0,
 * so the copy can be read at once.
 */
using System.Text;

namespace JoinInLauncher2.Common.ExtensionClasses;

public static class StreamExtensions
{
    public static string GetString(this Stream stream)
    {
        if(!stream.CanRead)
        {
            return "";
        }
        byte[] bytes;
        if (stream.CanSeek)
        {
            if(stream.Length == 0)
            {
                return "";
            }
            bytes = new byte[stream.Length];
            _ = stream.Read(bytes);
        }
        else
        {
            var byteList = new List<byte>();
            // Unseekable streams have no known length, so bytes are gathered one at a time until
            // ReadByte returns -1.
            for (int inputByte = stream.ReadByte(); inputByte != -1; inputByte = stream.ReadByte())
            {
                byteList.Add((byte)inputByte);
            }
            bytes = byteList.ToArray();
        }
        return Encoding.Default.GetString(bytes);
    }
    public static Stream CloneStream(this Stream stream)
    {
        if (stream.CanSeek)
        {
            // Seekable sources are rewound first, so the whole stream is copied and not only what
            // an earlier read left. Unseekable sources copy only the rest.
            stream.Position = 0;
        }
        var result = new MemoryStream();
        for (int inputByte = stream.ReadByte(); inputByte != -1; inputByte = stream.ReadByte())
        {
            result.WriteByte((byte)inputByte);
        }
        result.Position = 0;
        return result;
    }
}
