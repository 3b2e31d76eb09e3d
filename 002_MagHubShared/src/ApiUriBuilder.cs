using System;

namespace MagHubShared
{
    /// <summary>
    /// The hub's stream addresses, with the client's values in the query
    /// </summary>
    public static class ApiUriBuilder
    {
        public static Uri CreateSentinelStreamUri(Uri hubEndPoint, string uniqueID, string key, string machineID, string version, long lastMsgReceived)
        {
            return CreateStreamUri(hubEndPoint, "sentinel/stream",
                ApiQueryParams.SENTINEL_UNIQUE_ID, uniqueID, ApiQueryParams.SENTINEL_KEY, key, machineID, version, lastMsgReceived);
        }

        public static Uri CreateMagnetoStreamUri(Uri hubEndPoint, string uniqueID, string key, string machineID, string version, long lastMsgReceived)
        {
            return CreateStreamUri(hubEndPoint, "magneto/stream",
                ApiQueryParams.MAGNETO_UNIQUE_ID, uniqueID, ApiQueryParams.MAGNETO_KEY, key, machineID, version, lastMsgReceived);
        }

        static Uri CreateStreamUri(Uri hubEndPoint, string path, string uniqueIDParam, string uniqueID, string keyParam, string key,
            string machineID, string version, long lastMsgReceived)
        {
            var builder = new UriBuilder(hubEndPoint);
            builder.Path = builder.Path.TrimEnd('/') + "/" + path;
            builder.Query = string.Join("&",
                uniqueIDParam + "=" + Uri.EscapeDataString(uniqueID),
                keyParam + "=" + Uri.EscapeDataString(key),
                ApiQueryParams.MACHINE_ID + "=" + Uri.EscapeDataString(machineID),
                ApiQueryParams.VERISON_STRING + "=" + Uri.EscapeDataString(version),
                ApiQueryParams.LAST_CLIENT_MSG_RECEIVED + "=" + lastMsgReceived);
            return builder.Uri;
        }
    }
}
