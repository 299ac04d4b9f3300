/*
 * Orders two download urls by the configured prior source.
 */
using MewCommon;
using MewCommon.Entity;

namespace MewDownloader
{
    class UrlUtil
    {
        #region SortUrls
        public static string[] SortUrls(string fickpickerUrl, string gdlUrl)
        {
            string[] sources = new string[2];
            // SPECIFIED puts fickpickerUrl first, and any other source value puts gdlUrl first.
            if (Config.GetPriorSource() == EntityEnum.SourceTypeEnum.SPECIFIED)
            {
                sources[0] = fickpickerUrl;
                sources[1] = gdlUrl;
            }
            else
            {
                sources[0] = gdlUrl;
                sources[1] = fickpickerUrl;
            }

            return sources;
        }
        #endregion
    }
    
}
