using System.Reflection;

namespace MagHubShared
{
    [Obfuscation(ApplyToMembers = true)]
    public enum StreamConnectionResult : byte
    {
        UnknownFailure = 0,
        Success = 10,
        RejectedForMissingMessages = 20,
        RejectedForClientStreamAlreadyRegistered = 30,
        TempBanned = 40,
        DifferentMachineID = 50,
        BadAuthenticationCredentials = 60,
        ClientDeleted = 70
    }

    public static class ApiQueryParams
    {
        public const string LAST_CLIENT_MSG_SENT = "last_client_msg_sent";
        public const string LAST_CLIENT_MSG_RECEIVED = "last_client_msg_received";
        public const string MAGNETO_UNIQUE_ID = "magneto_unique_id";
        public const string MAGNETO_KEY = "magneto_key";
        public const string SENTINEL_UNIQUE_ID = "sentinel_unique_id";
        public const string SENTINEL_KEY = "sentinel_key";
        public const string MACHINE_ID = "machine_id";
        public const string VERISON_STRING = "version_string";
        public const string REQUEST_TIME = "request_time";
    }
}
