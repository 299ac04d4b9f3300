/*
 * Exercises the downloader end to end against the download server started by TestApi. Whole builds
 * go through the MultiDownloader singleton, single files through DownloadBlockPipeline, and the
 * tests also cover DiskIO reads, the free-space check and the install step. Most tests create a
 * fresh temp folder, pass folder + "\\" as the root, poll until the task reaches a terminal
 * status, and compare the folder with TestApi.Tree of the served build. The downloading folder is
 * the sibling folder + "_downloading", so tests that seed it build that path by concatenation.
 * MultiDownloader keeps tasks between tests, which is why TestApi turns off parallel runs.
 */
using MewCommon;
using MewCommon.Entity;
using MewCommon.GengarEntity;
using MewCommon.Restful;
using MewDownloader.BuildTask;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Xunit;

namespace MewDownloader.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Starts the build and then blocks in TestApi.WaitUntil until the task is Success or Fail.
        /// The test fails after the default 30 seconds, so a task that stays DownloadPausing times
        /// out instead of returning.
        /// </summary>
        static DownloadStatusEnum? Download(string buildId, string root)
        {
            MultiDownloader.Instance.StartOneBuild(buildId, root);
            var task = MultiDownloader.Instance.GetBuildTaskByBuildId(buildId);
            // The status is read afresh on each poll, so a change between the two comparisons is
            // simply seen on the next poll.
            TestApi.WaitUntil(() => DownloadStatusEnum.Success == task.GetStatus() || DownloadStatusEnum.Fail == task.GetStatus());
            return task.GetStatus();
        }

        [Fact]
        public void DownloadsABuildThenUpdatesToTheNextReusingUnchangedBlocks()
        {
            string folder = TestApi.NewFolder();
            string root = folder + "\\";

            Assert.Equal(DownloadStatusEnum.Success, Download("1", root));
            // Tree("1", true) merges the main and extra depots into one sorted listing, so all
            // build files are expected flat in the target folder.
            Assert.Equal(TestApi.Tree("1", true), TestApi.Tree(folder));
            // The temporary downloading folder must be gone once the build succeeds.
            Assert.False(Directory.Exists(Path.Combine(folder, "_downloading")));

            // Build 2 goes into the folder that already holds build 1. TestApi flips byte 1500000,
            // which lies in the second 1048576-byte block (offsets 1048576 to 2097151). The
            // expected TotalSize is therefore 1048576 + 8 = 1048584; renamed.txt has the same
            // bytes as a.txt, so it adds nothing.
            Assert.Equal(DownloadStatusEnum.Success, Download("2", root));
            Assert.Equal(TestApi.Tree("2", true), TestApi.Tree(folder));
            // Only the changed block of big.bin and the new file are downloaded.
            Assert.Equal(1048576 + "new file".Length, MultiDownloader.Instance.GetBuildTaskByBuildId("2").ToGengarDownloadTask().TotalSize);
        }

        [Fact]
        public void AnOldBlockChangedInPlaceFailsVerificationAndIsFetchedOnTheRestart()
        {
            string folder = TestApi.NewFolder();
            // Byte 100 lies in the first block of big.bin, which build 2 leaves unchanged. The
            // final tree must still equal build 2, so the corrupted block has to be caught and
            // downloaded again.
            Assert.Equal(DownloadStatusEnum.Success, Download("1", folder + "\\"));
            string big = Path.Combine(folder, "big.bin");
            var bytes = File.ReadAllBytes(big);
            // XOR with 0xFF flips all eight bits, so the byte always ends up different.
            bytes[100] ^= 0xFF;
            File.WriteAllBytes(big, bytes);

            Assert.Equal(DownloadStatusEnum.Success, Download("2", folder + "\\"));
            Assert.Equal(TestApi.Tree("2", true), TestApi.Tree(folder));
        }

        [Fact]
        public void AFailedReadGivesItsDiskSlotBack()
        {
            string folder = TestApi.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
            // A read that throws must still release its concurrency slot, or later reads on the
            // same DiskIO would wait.
            var diskIO = new DiskIO();
            // ThrowsAny also accepts IOException subclasses such as FileNotFoundException, which
            // the missing file produces.
            Assert.ThrowsAny<IOException>(() => diskIO.Read(Path.Combine(folder, "missing.txt"), 0, 3));

            // Running the second read on another task turns a leaked slot into a 10 second timeout
            // failure instead of a hung test run.
            var read = System.Threading.Tasks.Task.Run(() => diskIO.Read(Path.Combine(folder, "a.txt"), 0, 3));
            Assert.True(read.Wait(10000), "the disk slot was not given back");
            Assert.Equal("abc", System.Text.Encoding.ASCII.GetString(read.Result));
        }

        [Fact]
        public void ADownloadedBlockThatCanNotBeWrittenPausesTheTask()
        {
            string folder = TestApi.NewFolder();
            // A directory named a.txt sits at the path where the downloaded a.txt would be
            // written, so that write cannot succeed. The test expects the task to pause rather
            // than fail.
            Directory.CreateDirectory(folder + "_downloading/a.txt");
            MultiDownloader.Instance.StartOneBuild("1", folder + "\\");
            var task = MultiDownloader.Instance.GetBuildTaskByBuildId("1");
            TestApi.WaitUntil(() => DownloadStatusEnum.DownloadPausing == task.GetStatus());
            // Removes the paused task so build 1 does not stay registered in the singleton for
            // later tests.
            MultiDownloader.Instance.RemoveOneBuild("1");
        }

        [Fact]
        public void UnknownBuildFailsAndLeavesTheFolderAsItWas()
        {
            string folder = TestApi.NewFolder();
            File.WriteAllText(Path.Combine(folder, "mine.txt"), "mine");

            // No build 404 is served, so the task must end in Fail.
            Assert.Equal(DownloadStatusEnum.Fail, Download("404", folder + "\\"));
            // The folder listing must hold only the pre-existing mine.txt; nothing is added or
            // removed.
            Assert.Equal(new[] { "/mine.txt:" + System.Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, "mine.txt"))) }, TestApi.Tree(folder));
        }

        /// <summary>
        /// Downloads build 1's metadata and picks the single file with this base name across all
        /// depots. Single throws when there is no match or more than one.
        /// </summary>
        static FileData TargetFile(string baseName)
        {
            var buildData = BuildService.GetBuildData(TestApi.Host + "/item/1").Wait();
            return buildData.DepotDataArray.SelectMany(d => d.FileDataArray).Single(f => baseName == f.Base);
        }

        [Fact]
        public void ResumeSkipsTheBlocksRecordedAsFinished()
        {
            string root = TestApi.NewFolder() + "\\";
            var big = TargetFile("big.bin");
            // The finished-block record is keyed by this full downloading path, so it must match
            // the path passed to FileToCreateData below.
            string path = DirectoryUtil.GetDownloadingDirectory(root) + "big.bin";
            Directory.CreateDirectory(DirectoryUtil.GetDownloadingDirectory(root));
            File.WriteAllText(path, "");
            // Marks the blocks at offsets 0 and 1048576 as finished under the
            // "new_download_block_pipeline" key.
            TempFilesStorage.SaveFinishedBlockTaskLogger(root, "new_download_block_pipeline",
                new Dictionary<string, HashSet<long>> { { path, new HashSet<long> { 0, 1048576 } } });

            var pipeline = new DownloadBlockPipeline();
            pipeline.InitContext(root, new List<FileToCreateData> { new FileToCreateData(big, path) }, null, new DiskIO());
            pipeline.Preprocess();

            // The total still covers the whole 2621440-byte file. Only the two recorded blocks
            // count as finished (2 × 1048576 = 2097152), which leaves the 524288-byte tail to
            // download.
            Assert.Equal(big.Size, pipeline.GetTotalSize());
            Assert.Equal(2097152, pipeline.GetFinishedSize());
        }

        [Fact]
        public void ABlockThatFailsVerificationIsFetchedAgainFromTheOtherAddress()
        {
            string root = TestApi.NewFolder() + "\\";
            var file = TargetFile("a.txt");
            // The preferred address serves another block's bytes.
            file.BlockDataArray[0].Url = TestApi.Host + "/item/" + TargetFile("c.dll").BlockDataArray[0].EntityId;
            // Under SPECIFIED, SortUrls puts the specified address first (see StartupTests), so
            // the bad Url is tried before the other one.
            Config.SetPriorSource(EntityEnum.SourceTypeEnum.SPECIFIED);
            string path = DirectoryUtil.GetDownloadingDirectory(root) + "a.txt";

            var pipeline = new DownloadBlockPipeline();
            pipeline.InitContext(root, new List<FileToCreateData> { new FileToCreateData(file, path) }, null, new DiskIO());
            pipeline.Preprocess();
            pipeline.Start(CancellationToken.None);

            TestApi.WaitUntil(pipeline.GetIsAllFinish);
            // The file can only read "hello" if the failed block was downloaded again from the
            // other address.
            Assert.Equal("hello", File.ReadAllText(path));
        }

        [Fact]
        public void StorageCheckKeepsAGibibyteFree()
        {
            string root = TestApi.NewFolder() + "/";
            long free = new DriveInfo("/").AvailableFreeSpace;
            // The check passes only when the requested size leaves 1073741824 bytes (1 GiB) free.
            // The 67108864-byte (64 MiB) margin on each side keeps the result stable if free space
            // shifts slightly. For example, with 10 GiB free, 9 GiB minus 64 MiB passes and 9 GiB
            // plus 64 MiB fails. The root ends in "/" and the drive is "/", so a Unix-style root
            // filesystem is assumed.
            Assert.True(DiskUtil.DiskStorageCheck(root, free - 1073741824 - 67108864));
            Assert.False(DiskUtil.DiskStorageCheck(root, free - 1073741824 + 67108864));
        }

        [Fact]
        public void InstallCopiesDeletesMovesInAndRenamesThenFastChecks()
        {
            string folder = TestApi.NewFolder();
            string root = folder + "\\";
            File.WriteAllText(folder + "/source.txt", "source");
            File.WriteAllText(folder + "/old.txt", "renamed");
            File.WriteAllText(folder + "/gone.txt", "gone");
            Directory.CreateDirectory(folder + "_downloading/bin");
            File.WriteAllText(folder + "_downloading/bin/new.txt", "new");
            // These records tell Do to copy source.txt to copy/source.txt, delete gone.txt and
            // rename old.txt to bin\renamed.txt. The file in the downloading folder, bin/new.txt,
            // is moved into the app folder.
            TempFilesStorage.SaveFilesToCopy(root, new Dictionary<string, string[]> { { folder + "/source.txt", new[] { folder + "/copy/source.txt" } } });
            TempFilesStorage.SaveFilesToDelete(root, new List<string> { folder + "/gone.txt" });
            TempFilesStorage.SaveFilesToRename(root, new Dictionary<string, string> { { folder + "/old.txt", root + "bin\\renamed.txt" } });
            var signatures = new Dictionary<string, FileSignature>();
            // Each "path:size" pair maps a root-relative Windows path to its byte size. For
            // example, "bin\new.txt:3" maps root + "bin\\new.txt" to Size 3. Only sizes are
            // recorded.
            foreach (var pair in new[] { "source.txt:6", "copy\\source.txt:6", "bin\\new.txt:3", "bin\\renamed.txt:7" })
            {
                signatures[root + pair.Split(':')[0]] = new FileSignature { Size = long.Parse(pair.Split(':')[1]) };
            }
            CacheFilesStorage.SaveDownloadingFileSignatureCacheFile(root, signatures);

            Assert.True(DownloadPostprocessEntry.Do(root));
            // Contents are compared as Base64, as Tree produces them. old.txt and gone.txt must be
            // absent and source.txt must remain next to its copy.
            Assert.Equal(new[] { "/bin/new.txt:bmV3", "/bin/renamed.txt:cmVuYW1lZA==", "/copy/source.txt:c291cmNl", "/source.txt:c291cmNl" }, TestApi.Tree(folder));
            // "longer" is 6 bytes against the recorded 3, so the size-based FastCheck must now
            // report a mismatch.
            File.WriteAllText(folder + "/bin/new.txt", "longer");
            Assert.False(DownloadPostprocessEntry.FastCheck(root));
        }
    }
}
