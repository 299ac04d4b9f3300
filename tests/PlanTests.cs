/*
 * Checks the planning stage. Differentiator sorts files into keep, update, rename, delete and
 * create lists by comparing local file metadata with the target build.
 * LocalFilesInformationCollector turns a folder on disk into per-block hashes. The File helper
 * builds FileData with 10-byte blocks whose MD5 and SHA1 both equal a given letter, so matching
 * letters stand for matching blocks and a test can describe content by letters alone.
 */
using MewCommon.Entity;
using MewDownloader.BuildTask;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace MewDownloader.Tests
{
    public class PlanTests
    {
        /// <summary>
        /// Size is 10 bytes per block. For example, File("", "update.bin", "B", "C") describes 20
        /// bytes in two blocks.
        /// </summary>
        static FileData File(string dir, string name, params string[] blockHashes)
        {
            return new FileData
            {
                Dir = dir,
                Base = name,
                Size = 10 * blockHashes.Length,
                BlockDataArray = blockHashes.Select(hash => new BlockData { Md5 = hash, Sha1 = hash, Size = 10 }).ToArray()
            };
        }

        [Fact]
        public void PlansKeepUpdateRenameDeleteCreateAndLeavesUserConfig()
        {
            string folder = TestApi.NewFolder();
            string root = folder + Path.DirectorySeparatorChar;
            var local = new List<FileData>
            {
                File("", "keep.txt", "A"), File("", "update.bin", "B", "C"), File("", "old.txt", "D"),
                File("", "gone.txt", "E"), File("", "user.ini", "F")
            };
            // The target's user.ini differs (F against G) but is flagged as user config. The
            // assertions below expect it in no keep, update, delete or create list.
            var userConfig = File("", "user.ini", "G");
            userConfig.Attributes = new FileDataAttributes { IsUserConfig = true };
            var target = new Dictionary<string, FileData>
            {
                { "keep.txt", File("", "keep.txt", "A") }, { "update.bin", File("", "update.bin", "B", "X") },
                { "bin\\new.txt", File("bin\\", "new.txt", "D") }, { "fresh.txt", File("", "fresh.txt", "Y") },
                { "user.ini", userConfig }
            };

            var differentiator = new Differentiator(root, local, target);
            differentiator.Do();

            Assert.Equal("keep.txt", differentiator.GetFilesToKeepList().Single().Base);
            var update = differentiator.GetFilesToUpdateList().Single();
            // Block B matches and block C became X, which gives the flags true, false.
            Assert.Equal(new[] { true, false }, update.UpdateFlagArray);
            // The downloading folder is a sibling of the app folder, not inside it.
            Assert.Equal(folder + "_downloading\\update.bin", update.DownloadingDirAbsolutePath);
            // old.txt's only block D equals bin\new.txt's block, so old.txt is renamed into place
            // rather than downloaded.
            var rename = differentiator.GetFilesToRenameList().Single();
            Assert.Equal("old.txt", rename.Base);
            Assert.Equal(root + "bin\\new.txt", rename.TargetPath);
            Assert.Equal(new[] { root + "gone.txt" }, differentiator.GetFilesToDeleteList());
            Assert.Equal(root + "fresh.txt", differentiator.GetFilesToCreateList().Single().AppDirAbsolutePath);
            // update.bin's 20 bytes plus fresh.txt's 10 bytes give 30.
            Assert.Equal(30, differentiator.GetDownloadingDirectorySize());
        }

        [Fact]
        public void ScansLocalFilesInBlocksWithWindowsDirsAndExclusions()
        {
            string root = TestApi.NewFolder() + Path.DirectorySeparatorChar;
            // 1572864 bytes is one and a half 1048576-byte blocks, so two blocks are expected:
            // 1048576 and 524288 bytes.
            var big = new byte[1572864];
            // Seed 2 makes the content the same on every run.
            new Random(2).NextBytes(big);
            System.IO.File.WriteAllBytes(root + "big.bin", big);
            Directory.CreateDirectory(root + "bin/sub");
            System.IO.File.WriteAllText(root + "bin/sub/c.dll", "dll");
            Directory.CreateDirectory(root + "logs");
            System.IO.File.WriteAllText(root + "logs/run.log", "log");

            // The "logs\\*" pattern excludes run.log, so only big.bin and c.dll are scanned. That
            // gives a total of 1572864 + 3 = 1572867 bytes.
            LocalFilesInformationCollector.ObtainLocalFileDataArray(root, new[] { "logs\\*" },
                out List<FileData> files, out long totalSize, false);

            Assert.Equal(big.Length + 3, totalSize);
            var bigData = files.Single(f => "big.bin" == f.Base);
            Assert.Equal("", bigData.Dir);
            Assert.Equal(new[] { 1048576, 524288 }, bigData.BlockDataArray.Select(b => b.Size));
            // Hashes are uppercase hex without dashes, the format BitConverter produces once the
            // dashes are removed.
            Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(big, 1048576, 524288)).Replace("-", ""), bigData.BlockDataArray[1].Md5);
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(big, 0, 1048576)).Replace("-", ""), bigData.BlockDataArray[0].Sha1);
            // Dir uses Windows backslashes with a trailing separator, although the folders were
            // created with "/"; a top-level file has Dir "".
            Assert.Equal("bin\\sub\\", files.Single(f => "c.dll" == f.Base).Dir);
            Assert.Equal(2, files.Count);
        }
    }
}
