/*
 * Does disk reads and writes for the pipelines, holding a DiskExecuterPool slot during each read,
 * write and Clear. Files of at most 1048576 bytes get a new stream on each write, closed right
 * after. Larger files are sized once with SetLength, kept open in writeFileStreamMap, and closed
 * when the bytes written reach the file size. Clear closes all cached streams, and it must run
 * before other code opens those files.
 */
using MewCommon;
using MewDownloader.ExecuterPool;
using System;
using System.Collections.Generic;
using System.IO;

namespace MewDownloader.BuildTask
{
    class DiskIO
    {
        Dictionary<string, WriteFileStreamItem> writeFileStreamMap = new Dictionary<string, WriteFileStreamItem>();
        /// <summary>
        /// The return value of Read is ignored, so a short read leaves the buffer's tail zeroed
        /// instead of shortening it. A failed open or read still closes the stream and gives the
        /// slot back before the error goes on to the caller.
        /// </summary>
        public byte[] Read(string filePath, long fileOffset, int readLength)
        {
            DiskExecuterPool.Get();
            try
            {
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, readLength);
                fileStream.Seek(fileOffset, SeekOrigin.Begin);
                var readBuffer = new byte[readLength];
                fileStream.Read(readBuffer, 0, readLength);

                fileStream.Close();
                return readBuffer;
            }
            finally
            {
                DiskExecuterPool.Release();
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, or null on success. The pool slot is
        /// released on both paths.
        /// </summary>
        public Exception Write(string filePath, long fileSize, long fileOffset, byte[] buffer)
        {
            DiskExecuterPool.Get();
            try
            {
                var fs = GetWriteFileStream(filePath, fileSize, buffer.Length);

                fs.Seek(fileOffset, SeekOrigin.Begin);
                fs.Write(buffer, 0, buffer.Length);
                CloseWriteFileStreamIfNeed(filePath, fileSize, fs);
            }
            catch (Exception exception)
            {
                Console.WriteLine("[DiskIO.Write.Error] filePath [{0}[] fileSize [{1}] fileOffset [{2}], write disk error [{3}]",
                    filePath, fileSize, fileOffset, exception.ToString());
                DiskExecuterPool.Release();
                return exception;
            }
            DiskExecuterPool.Release();
            return null;
        }

        private FileStream GetWriteFileStream(string filePath, long fileSize, int writeLength)
        {
            if (writeFileStreamMap.ContainsKey(filePath))
            {
                // Counts bytes toward closing the stream. Example: a 3145728-byte file written in
                // 1048576-byte blocks reaches its size and closes on the third write.
                writeFileStreamMap[filePath].HasWriteLength += writeLength;
                return writeFileStreamMap[filePath].WriteFileStream;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var writeFileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 1048576);
            // Small files are not cached, so CloseWriteFileStreamIfNeed closes their stream right
            // after the write.
            if (1048576L >= fileSize)
            {
                return writeFileStream;
            }

            writeFileStream.SetLength(fileSize);
            // The first write's length is counted here, so later writes add to it through the
            // branch above.
            writeFileStreamMap[filePath] = new WriteFileStreamItem(writeFileStream, writeLength);
            return writeFileStream;
        }

        private void CloseWriteFileStreamIfNeed(string filePath, long fileSize, FileStream writeFileStream)
        {
            if (!writeFileStreamMap.ContainsKey(filePath))
            {
                writeFileStream.Close();
                return;
            }
            if (fileSize <= writeFileStreamMap[filePath].HasWriteLength)
            {
                writeFileStream.Close();
                writeFileStreamMap.Remove(filePath);
            }
        }

        /// <summary>
        /// Closes streams for files still being written, so only a later write can open them again.
        /// </summary>
        public void Clear()
        {
            DiskExecuterPool.Get();
            foreach (var writeFileStream in writeFileStreamMap)
            {
                writeFileStream.Value.WriteFileStream.Close();
            }
            writeFileStreamMap.Clear();
            DiskExecuterPool.Release();
        }
    }
}
