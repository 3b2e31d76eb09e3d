/*
 * Names the client role a configuration targets: Magneto, Sentinel or AutoSentinel. It has default
 * int backing, so the values are 0, 1 and 2.
 */
using MagHubShared.ClientConnection;
using MagHubShared.Messaging.Messages;
using MagHubShared.Messaging.Messages.HubMessages;
using MagHubShared.Messaging.Messages.MagnetoMessages;
using MagHubShared.Messaging.Messages.SentinelMessages;
using MagHubShared.Serialization;
using System.Net.WebSockets;
using System.Runtime.ConstrainedExecution;

namespace MagHubShared {
    public enum MagHubConfigMode { Magneto, Sentinel, AutoSentinel }
}
