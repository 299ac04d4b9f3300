// Plain stand-in for the download API server, which can't be had. It serves on 127.0.0.1 and
// localhost what MewCommon's REST client asks for, computed from a folder of builds:
// <folder>/<build id>/<depot id>/<the build's files>.
//   GET /build/{id}                 the build
//   GET /item-source?itemId={id}    two sources, through 127.0.0.1 (SPECIFIED) and localhost
//   GET /item/{build id}            the build data: files, 1 MiB blocks, MD5 and SHA1
//   GET /item/{block id}            the block's bytes (a block's id is its SHA1)
//   GET /env-config/{key}           the environment config with the prior source given at start
// Usage: DownloadApi.exe <port> <builds folder> [GENERAL|SPECIFIED]
using MewCommon;
using MewCommon.Entity;
using MewCommon.Restful;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DownloadApi
{
    public class DownloadApiServer
    {
        readonly int port;
        readonly string buildsRoot;
        readonly EntityEnum.SourceTypeEnum priorSource;
        readonly HttpListener listener = new HttpListener();
        // Block id -> the file and offset that hold it, filled as build data is computed.
        readonly ConcurrentDictionary<string, Tuple<string, long, int>> blocks = new ConcurrentDictionary<string, Tuple<string, long, int>>();

        public DownloadApiServer(int inPort, string inBuildsRoot, EntityEnum.SourceTypeEnum inPriorSource)
        {
            port = inPort;
            buildsRoot = Path.GetFullPath(inBuildsRoot);
            priorSource = inPriorSource;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        static void Main(string[] args)
        {
            var server = new DownloadApiServer(int.Parse(args[0]), args[1],
                args.Length > 2 ? (EntityEnum.SourceTypeEnum)Enum.Parse(typeof(EntityEnum.SourceTypeEnum), args[2]) : EntityEnum.SourceTypeEnum.GENERAL);
            server.Start();
            Console.WriteLine("Download API on http://127.0.0.1:{0}/ serving {1}", server.port, server.buildsRoot);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    Task.Run(() => Answer(context));
                }
            });
        }

        void Answer(HttpListenerContext context)
        {
            byte[] body = null;
            try
            {
                string[] segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string id = segments.Length > 1 ? segments[1] : context.Request.QueryString["itemId"];
                switch (segments[0])
                {
                    case "build":
                        body = IsBuild(id) ? Json(new Build { EntityId = id }) : null;
                        break;
                    case "item-source":
                        body = Json(new QueryCollection<ItemSource> { Entities = ItemSources() });
                        break;
                    case "item":
                        body = IsBuild(id) ? Json(MakeBuildData(id)) : ReadBlock(id);
                        break;
                    case "env-config":
                        body = Json(new EnvConfig { PriorSource = priorSource });
                        break;
                }
                context.Response.StatusCode = null == body ? 404 : 200;
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} error, {1}", context.Request.Url, e);
                context.Response.StatusCode = 500;
            }
            Console.WriteLine("GET {0} {1}", context.Request.Url.PathAndQuery, context.Response.StatusCode);
            if (null != body)
            {
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }

        static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        bool IsBuild(string id)
        {
            return !string.IsNullOrEmpty(id) && id.All(char.IsDigit) && Directory.Exists(Path.Combine(buildsRoot, id));
        }

        ItemSource[] ItemSources()
        {
            return new[]
            {
                new ItemSource { SourceType = EntityEnum.SourceTypeEnum.SPECIFIED, UrlPrefix = $"http://127.0.0.1:{port}/item/" },
                new ItemSource { SourceType = EntityEnum.SourceTypeEnum.GENERAL, UrlPrefix = $"http://localhost:{port}/item/" }
            };
        }

        BuildData MakeBuildData(string buildId)
        {
            var sources = ItemSource.ToItemSourceDataArray(ItemSources());
            return new BuildData
            {
                DepotDataArray = Directory.GetDirectories(Path.Combine(buildsRoot, buildId)).OrderBy(d => d).Select(depotDir => new DepotData
                {
                    EntityId = Path.GetFileName(depotDir),
                    FileDataArray = Directory.GetFiles(depotDir, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(file =>
                    {
                        string relativeDir = Path.GetDirectoryName(file).Substring(depotDir.Length).Trim('/');
                        return new FileData
                        {
                            EntityId = buildId + "/" + Path.GetFileName(depotDir) + "/" + file.Substring(depotDir.Length + 1),
                            Dir = "" == relativeDir ? "" : relativeDir.Replace('/', '\\') + "\\",
                            Base = Path.GetFileName(file),
                            Size = new FileInfo(file).Length,
                            BlockDataArray = MakeBlockData(file, sources)
                        };
                    }).ToArray()
                }).ToArray()
            };
        }

        BlockData[] MakeBlockData(string file, ItemSourceData[] sources)
        {
            byte[] content = File.ReadAllBytes(file);
            return Enumerable.Range(0, Util.CalcBlockCountByFileSize(content.Length)).Select(i =>
            {
                int size = Math.Min(Util.BlockSize, content.Length - i * Util.BlockSize);
                string sha1 = Hex(SHA1.Create().ComputeHash(content, i * Util.BlockSize, size));
                blocks[sha1] = Tuple.Create(file, (long)i * Util.BlockSize, size);
                return new BlockData
                {
                    EntityId = sha1,
                    Md5 = Hex(MD5.Create().ComputeHash(content, i * Util.BlockSize, size)),
                    Sha1 = sha1,
                    Size = size,
                    ItemSourceDataArray = sources
                };
            }).ToArray();
        }

        static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "");
        }

        /// <summary>
        /// Null where no build holds the block.
        /// </summary>
        byte[] ReadBlock(string blockId)
        {
            if (!blocks.ContainsKey(blockId))
            {
                foreach (var buildDir in Directory.GetDirectories(buildsRoot).Where(d => IsBuild(Path.GetFileName(d))))
                {
                    MakeBuildData(Path.GetFileName(buildDir));
                }
            }
            Tuple<string, long, int> block;
            if (!blocks.TryGetValue(blockId, out block))
            {
                return null;
            }
            var buffer = new byte[block.Item3];
            using (var stream = File.OpenRead(block.Item1))
            {
                stream.Seek(block.Item2, SeekOrigin.Begin);
                stream.Read(buffer, 0, buffer.Length);
            }
            return buffer;
        }
    }
}
