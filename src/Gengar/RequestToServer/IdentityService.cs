/*
 * Sends a new Identity to the "/identity" url over the Gengar client connection, with an optional
 * callback.
 */
using MewCommon.GengarEntity;
using static MoltenCoreDotnet.Gengar.Util;

namespace MewDownloader.Gengar.RequestToServer
{
    public static class IdentityService
    {
        private const string entityUrl = "/identity";

        public static void Create(Identity entity, EntityHandler<Identity> callback = null)
        {
            Gengar.Instance.GengarClient.Connection.Create(entityUrl, entity, callback);
        }
    }
}
