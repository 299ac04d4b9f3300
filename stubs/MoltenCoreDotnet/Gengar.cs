// Stand-in for the maker's MoltenCoreDotnet.Gengar pipe messaging library, which can't be had:
// requests and replies as one JSON message a line over a named pipe, routed by path pattern and
// method. Bodies are the JSON of {"Entity": ...}. The launcher's side uses the same Connection.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MoltenCoreDotnet.Gengar
{
    public enum MethodEnum { GET, POST, PUT, DELETE }

    public class Error
    {
        public int Code { get; set; }
        public string Text { get; set; }

        public Error(int code, string text)
        {
            Code = code;
            Text = text;
        }

        public static Error Zero()
        {
            return new Error(0, "");
        }
    }

    public class Message
    {
        public int Id { get; set; }
        public bool IsReply { get; set; }
        public MethodEnum Method { get; set; }
        public string Api { get; set; }
        public string Body { get; set; }
        public Error Error { get; set; }

        public Message()
        {
        }

        public Message(Error error, string body)
        {
            Error = error;
            Body = body;
        }
    }

    public delegate Message RequestHandler(Connection connection, Message request);

    public static class Util
    {
        public delegate void EntityHandler<T>(T entity);

        /// <summary>
        /// The last segment of the path: "/download-task/12" gives "12".
        /// </summary>
        public static string GetEntityIdFromApi(string api)
        {
            return api.Substring(api.LastIndexOf('/') + 1);
        }
    }

    public class Router
    {
        readonly List<Tuple<Regex, MethodEnum, RequestHandler>> routes = new List<Tuple<Regex, MethodEnum, RequestHandler>>();

        public void Register(string pattern, MethodEnum method, RequestHandler handler)
        {
            routes.Add(Tuple.Create(new Regex("^" + pattern + "$"), method, handler));
        }

        /// <summary>
        /// 404 where no route takes the path and method; a handler that throws gets a 500 reply.
        /// </summary>
        public Message Dispatch(Connection connection, Message request)
        {
            foreach (var route in routes)
            {
                if (route.Item2 == request.Method && route.Item1.IsMatch(request.Api ?? ""))
                {
                    try
                    {
                        return route.Item3(connection, request);
                    }
                    catch (Exception e)
                    {
                        return new Message(new Error(500, e.GetType().Name + ": " + e.Message), "");
                    }
                }
            }
            return new Message(new Error(404, "no route for " + request.Method + " " + request.Api), "");
        }
    }

    public class Connection
    {
        readonly StreamReader reader;
        readonly StreamWriter writer;
        readonly Router router;
        readonly ConcurrentDictionary<int, Action<Message>> waitingReplies = new ConcurrentDictionary<int, Action<Message>>();
        int lastId;

        public event Action Disconnected;

        public Connection(Stream stream, Router inRouter)
        {
            reader = new StreamReader(stream);
            writer = new StreamWriter(stream) { AutoFlush = true };
            router = inRouter;
        }

        /// <summary>
        /// Reads messages on a thread of its own until the other side closes the pipe.
        /// </summary>
        public void Start()
        {
            new Thread(() =>
            {
                try
                {
                    string line;
                    while (null != (line = reader.ReadLine()))
                    {
                        OnMessage(JsonConvert.DeserializeObject<Message>(line));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                Disconnected?.Invoke();
            }) { IsBackground = true }.Start();
        }

        void OnMessage(Message message)
        {
            if (message.IsReply)
            {
                Action<Message> onReply;
                if (waitingReplies.TryRemove(message.Id, out onReply))
                {
                    onReply(message);
                }
                return;
            }
            Task.Run(() =>
            {
                var reply = router.Dispatch(this, message);
                // A handler that ends the process returns no reply.
                if (null == reply)
                {
                    return;
                }
                reply.Id = message.Id;
                reply.IsReply = true;
                reply.Method = message.Method;
                reply.Api = message.Api;
                Write(reply);
            });
        }

        void Write(Message message)
        {
            lock (writer)
            {
                writer.WriteLine(JsonConvert.SerializeObject(message));
            }
        }

        public void Send(MethodEnum method, string api, string body, Action<Message> onReply = null)
        {
            var message = new Message { Id = Interlocked.Increment(ref lastId), Method = method, Api = api, Body = body };
            if (null != onReply)
            {
                waitingReplies[message.Id] = onReply;
            }
            Write(message);
        }

        public void Create<T>(string url, T entity, Util.EntityHandler<T> callback = null)
        {
            Send(MethodEnum.POST, url, ToBody(entity), ToReplyHandler(callback));
        }

        public void Update<T>(string url, string id, T entity, Util.EntityHandler<T> callback = null)
        {
            Send(MethodEnum.PUT, url + "/" + id, ToBody(entity), ToReplyHandler(callback));
        }

        static string ToBody<T>(T entity)
        {
            return JsonConvert.SerializeObject(new { Entity = entity });
        }

        static Action<Message> ToReplyHandler<T>(Util.EntityHandler<T> callback)
        {
            if (null == callback)
            {
                return null;
            }
            return reply =>
            {
                if (0 == reply.Error.Code)
                {
                    callback(JObject.Parse(reply.Body)["Entity"].ToObject<T>());
                }
            };
        }
    }

    public class Client
    {
        public Connection Connection { get; }

        public event Action Disconnected
        {
            add { Connection.Disconnected += value; }
            remove { Connection.Disconnected -= value; }
        }

        /// <summary>
        /// Throws where the pipe can't be reached within 3 seconds.
        /// </summary>
        public Client(string pipeName, Router router)
        {
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(3000);
            Connection = new Connection(pipe, router);
            Connection.Start();
        }
    }
}
