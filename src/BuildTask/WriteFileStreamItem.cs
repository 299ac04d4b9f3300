/*
 * Pairs an open write stream with the bytes written through it so far, which DiskIO uses to decide
 * when to close it.
 */
using System.IO;

namespace MewDownloader.BuildTask
{
    class WriteFileStreamItem
    {
        public FileStream WriteFileStream { get; set; }

        public long HasWriteLength { get; set; }

        public WriteFileStreamItem(FileStream writeFileStream, long hasWriteLength)
        {
            WriteFileStream = writeFileStream;
            HasWriteLength = hasWriteLength;
        }
    }
}
