// Stand-in for the maker's MewCommon REST client, which can't be had: real HTTP GETs against the
// API host that Config holds, with JSON bodies.
using MewCommon.Entity;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Reactive.Linq;
using System.Text;

namespace MewCommon.Restful
{
    public static class Service
    {
        public static IObservable<byte[]> GetBytes(string url)
        {
            return Observable.Start(() =>
            {
                using (var client = new WebClient())
                {
                    return client.DownloadData(url);
                }
            });
        }

        internal static IObservable<T> GetJson<T>(string url)
        {
            return GetBytes(url).Select(bytes => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes)));
        }

        internal static string ApiUrl(string path)
        {
            return Config.GetMewApiHost().TrimEnd('/') + path;
        }
    }

    public static class BuildService
    {
        public static IObservable<Build> GetOne(string buildId)
        {
            return Service.GetJson<Build>(Service.ApiUrl("/build/" + Uri.EscapeDataString(buildId)));
        }

        public static IObservable<BuildData> GetBuildData(string url)
        {
            return Service.GetJson<BuildData>(url);
        }
    }

    public class SearchByItemIdQuery
    {
        public string ItemId { get; set; }
    }

    public class QueryCollection<T>
    {
        public T[] Entities { get; set; }
    }

    public static class ItemSourceService
    {
        public static IObservable<QueryCollection<ItemSource>> SearchByItemId(SearchByItemIdQuery query)
        {
            return Service.GetJson<QueryCollection<ItemSource>>(Service.ApiUrl("/item-source?itemId=" + Uri.EscapeDataString(query.ItemId)));
        }
    }

    public static class EntityIdUtil
    {
        public static string NewCreateEntityId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
