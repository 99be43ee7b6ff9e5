/*
 * Converts a string to and from Base64 text that holds a 4-byte length prefix followed by GZip
 * data of its UTF-8 bytes. UnZip reads the prefix that Zip writes to limit how many bytes it
 * decompresses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CommonUtils {
    public class CompressionUtils {
        public static string Zip(string value) {
            var inputBytes = Encoding.UTF8.GetBytes(value);
            using (var ms = new MemoryStream()) {
                // leaveOpen is true so the MemoryStream stays usable after the GZipStream is
                // disposed, and that disposal must come first to flush the final compressed block.
                using (var gzip = new GZipStream(ms, CompressionMode.Compress, true)) {
                    gzip.Write(inputBytes, 0, inputBytes.Length);
                }
                ms.Position = 0;
                var compressedData = new byte[ms.Length];
                ms.Read(compressedData, 0, compressedData.Length);

                var gzBuffer = new byte[compressedData.Length + 4];
                Buffer.BlockCopy(compressedData, 0, gzBuffer, 4, compressedData.Length);
                // The prefix is the uncompressed byte count in machine byte order, e.g. "abc"
                // gives 03 00 00 00 on little-endian hosts.
                Buffer.BlockCopy(BitConverter.GetBytes(inputBytes.Length), 0, gzBuffer, 0, 4);
                return Convert.ToBase64String(gzBuffer);
            }
        }

        public static string UnZip(string value) {
            var gzBuffer = Convert.FromBase64String(value);
            using (var ms = new MemoryStream()) {
                var msgLength = BitConverter.ToInt32(gzBuffer, 0);
                if (msgLength < 0)
                    throw new InvalidDataException("The length prefix of the compressed value is invalid.");
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                ms.Position = 0;

                using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                using (var output = new MemoryStream()) {
                    var chunk = new byte[81920];
                    var remaining = msgLength;
                    int read;
                    // Stops after msgLength bytes or at the end of the stream, whichever comes
                    // first.
                    while (remaining > 0 && (read = gzip.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0) {
                        output.Write(chunk, 0, read);
                        remaining -= read;
                    }
                    return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
                }
            }
        }
    }
}
