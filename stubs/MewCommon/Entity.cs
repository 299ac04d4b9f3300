// Stand-in for the maker's MewCommon entities, which can't be had: builds, depots, files, blocks,
// their signatures and the item sources that give the addresses to fetch them from.
using System.Collections.Generic;
using System.Linq;

namespace MewCommon.Entity
{
    public static class EntityEnum
    {
        public enum SourceTypeEnum { GENERAL, SPECIFIED }
    }

    public class EnvConfig
    {
        public EntityEnum.SourceTypeEnum PriorSource { get; set; }
    }

    public class Build
    {
        public string EntityId { get; set; }
    }

    public class BuildData
    {
        public DepotData[] DepotDataArray { get; set; }
    }

    public class DepotData
    {
        public string EntityId { get; set; }
        public FileData[] FileDataArray { get; set; }
        public string[] FileExclusions { get; set; }
    }

    public class FileDataAttributes
    {
        public bool IsUserConfig { get; set; }
    }

    public class FileData
    {
        public string EntityId { get; set; }
        /// <summary>
        /// Relative to the app root in the Windows form "bin\sub\", empty for the root.
        /// </summary>
        public string Dir { get; set; }
        public string Base { get; set; }
        public long Size { get; set; }
        public BlockData[] BlockDataArray { get; set; }
        public string AppDirAbsolutePath { get; set; }
        public FileDataAttributes Attributes { get; set; }

        public FileData()
        {
        }

        protected FileData(FileData source)
        {
            EntityId = source.EntityId;
            Dir = source.Dir;
            Base = source.Base;
            Size = source.Size;
            BlockDataArray = source.BlockDataArray;
            AppDirAbsolutePath = source.AppDirAbsolutePath;
            Attributes = source.Attributes;
        }

        public static bool IsSignatureSame(FileData a, FileData b)
        {
            return a.Size == b.Size && a.BlockDataArray.Length == b.BlockDataArray.Length &&
                a.BlockDataArray.Zip(b.BlockDataArray, BlockData.IsSignatureSame).All(same => same);
        }

        /// <summary>
        /// The size and the blocks' MD5s: what the content is, whatever the name and place.
        /// </summary>
        public static string ToFileSignatureString(FileData fileData)
        {
            return fileData.Size + ":" + string.Join(",", fileData.BlockDataArray.Select(block => block.Md5));
        }

        public static FileSignature ToFileSignature(FileData fileData)
        {
            return new FileSignature
            {
                Size = fileData.Size,
                BlockSignatureArray = fileData.BlockDataArray
                    .Select(block => new BlockSignature { Md5 = block.Md5, Sha1 = block.Sha1, Size = block.Size }).ToArray()
            };
        }
    }

    public class FileToCreateData : FileData
    {
        public string DownloadingDirAbsolutePath { get; set; }

        public FileToCreateData(FileData source, string downloadingDirAbsolutePath) : base(source)
        {
            DownloadingDirAbsolutePath = downloadingDirAbsolutePath;
        }
    }

    public class FileToUpdateData : FileData
    {
        public string DownloadingDirAbsolutePath { get; set; }
        /// <summary>
        /// One flag a block: set where the local copy of the block is the same and is reused.
        /// </summary>
        public bool[] UpdateFlagArray { get; set; }

        public FileToUpdateData(FileData source, string downloadingDirAbsolutePath, bool[] updateFlagArray) : base(source)
        {
            DownloadingDirAbsolutePath = downloadingDirAbsolutePath;
            UpdateFlagArray = updateFlagArray;
        }
    }

    public class FileToRenameData : FileData
    {
        public string TargetPath { get; set; }

        public FileToRenameData(FileData source, string targetPath) : base(source)
        {
            TargetPath = targetPath;
        }
    }

    public class BlockData
    {
        public string EntityId { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public int Size { get; set; }
        public string Url { get; set; }
        public ItemSourceData[] ItemSourceDataArray { get; set; }

        public static bool IsSignatureSame(BlockData a, BlockData b)
        {
            return a.Size == b.Size && a.Md5 == b.Md5 && a.Sha1 == b.Sha1;
        }

        public static BlockTask ToBlockTask(BlockData blockData, int number, string filePath, long fileSize)
        {
            return new BlockTask
            {
                EntityId = blockData.EntityId,
                Md5 = blockData.Md5,
                Sha1 = blockData.Sha1,
                Size = blockData.Size,
                BelongToFiles = new List<BelongToFile>
                {
                    new BelongToFile { FilePath = filePath, FileSize = fileSize, FileOffset = (long)number * Util.BlockSize }
                }
            };
        }
    }

    public class BelongToFile
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public long FileOffset { get; set; }
    }

    public class BlockTask
    {
        public string EntityId { get; set; }
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public int Size { get; set; }
        public string[] Urls { get; set; }
        public int RetryCount { get; set; }
        public List<BelongToFile> BelongToFiles { get; set; }
    }

    public class BlockVerifyData
    {
        public BlockTask BlockTask { get; set; }
        public byte[] BlockContent { get; set; }

        public BlockVerifyData(BlockTask blockTask, byte[] blockContent)
        {
            BlockTask = blockTask;
            BlockContent = blockContent;
        }
    }

    public class BlockTaskError
    {
        public BlockTask BlockTask { get; set; }
        public string ErrorMessage { get; set; }

        public BlockTaskError(BlockTask blockTask, string errorMessage)
        {
            BlockTask = blockTask;
            ErrorMessage = errorMessage;
        }
    }

    public delegate void BlockVerifyDataHandler(BlockVerifyData blockVerifyData);

    public delegate void BlockTaskErrorHandler(BlockTaskError blockTaskError);

    public class FileSignature
    {
        public long Size { get; set; }
        public BlockSignature[] BlockSignatureArray { get; set; }

        public static FileData ToFileData(FileSignature fileSignature)
        {
            return new FileData
            {
                Size = fileSignature.Size,
                BlockDataArray = fileSignature.BlockSignatureArray
                    .Select(block => new BlockData { Md5 = block.Md5, Sha1 = block.Sha1, Size = block.Size }).ToArray()
            };
        }
    }

    public class BlockSignature
    {
        public string Md5 { get; set; }
        public string Sha1 { get; set; }
        public int Size { get; set; }
    }

    public class ItemSource
    {
        public EntityEnum.SourceTypeEnum SourceType { get; set; }
        /// <summary>
        /// An item's address is this prefix followed by the item id.
        /// </summary>
        public string UrlPrefix { get; set; }

        public static ItemSourceData[] ToItemSourceDataArray(ItemSource[] itemSources)
        {
            return itemSources.Select(source => new ItemSourceData { SourceType = source.SourceType, UrlPrefix = source.UrlPrefix }).ToArray();
        }
    }

    public class ItemSourceData
    {
        public EntityEnum.SourceTypeEnum SourceType { get; set; }
        public string UrlPrefix { get; set; }

        /// <summary>
        /// One address through the SPECIFIED source and one through the other; where one of the two
        /// is missing, both go through the one there is.
        /// </summary>
        public static void ToUrls(ItemSourceData[] sources, string itemId, out string specifiedUrl, out string otherUrl)
        {
            var specified = sources?.FirstOrDefault(source => EntityEnum.SourceTypeEnum.SPECIFIED == source.SourceType);
            var other = sources?.FirstOrDefault(source => EntityEnum.SourceTypeEnum.SPECIFIED != source.SourceType);
            specifiedUrl = (specified ?? other)?.UrlPrefix + itemId;
            otherUrl = (other ?? specified)?.UrlPrefix + itemId;
        }
    }
}
