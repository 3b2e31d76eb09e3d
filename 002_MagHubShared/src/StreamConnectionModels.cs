/*
 * Models shared by the stream connections: the result codes for opening a stream, the query
 * parameter names, the JSON rejection carried in a close description, and the MessagePack
 * handshake a Sentinel receives. Both connection classes read close descriptions through
 * TryDeserializeJson and compare results against Success.
 */
using System;
using System.Reflection;
using MessagePack;
using Newtonsoft.Json;

namespace MagHubShared
{
    [Obfuscation(ApplyToMembers = true)]
    public enum StreamConnectionResult : byte
    {
        /// <summary>
        /// Codes are spaced by 10 and fit one byte. MagnetoConnection reads the code as the first
        /// byte of the hub's first frame, so any byte value casts here, even one that is not
        /// declared.
        /// </summary>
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

    /// <summary>
    /// What the hub writes as its close description when it rejects a client
    /// </summary>
    public class ClientRejectionMessage
    {
        /// <summary>
        /// Required.Always makes deserialization throw when Reason is absent, so a description such
        /// as {"Message":"x"} is not taken for a rejection.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public StreamConnectionResult Reason { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Returns null for text that is not such JSON
        /// </summary>
        public static ClientRejectionMessage TryDeserializeJson(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<ClientRejectionMessage>(json);
            }
            catch (Exception)
            {
                // Any exception, whether from malformed JSON or a missing Reason, becomes null,
                // which sends callers to their generic rejection path.
                return null;
            }
        }
    }

    /// <summary>
    /// The hub's first message to a Sentinel
    /// </summary>
    [MessagePackObject]
    public class SentinelConnectionHandshakeResponse
    {
        /// <summary>
        /// Integer keys make MessagePack encode this type as an array, with ConnectionResult at
        /// index 0 and SentinelID at index 1. Changing these keys changes the wire layout.
        /// </summary>
        [Key(0)]
        public StreamConnectionResult ConnectionResult { get; set; }
        [Key(1)]
        public long SentinelID { get; set; }
    }
}
