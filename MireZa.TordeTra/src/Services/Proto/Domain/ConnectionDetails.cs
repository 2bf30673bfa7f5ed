/*
 * Holds the state for one gateway connection: agent, VPN config, reconnect flag, cancellation
 * source, wakeup semaphore, failure callback and optional metric. The constructor starts with
 * Reconnect false, an uncancelled token source and an empty semaphore.
 */
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using TordeTra.Shared;
using System;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Text.Json.Nodes;

namespace MireZa.TordeTra.Services.Proto.Domain
{
    public class ConnectionDetails
    {
        public IAgent Agent { get; set; }
        public IVPNConfig Config { get; set; }
        public bool Reconnect { get; set; }
        public CancellationTokenSource Cts { get; set; }
        public string GatewayUUID { get; set; }
        public SemaphoreSlim Wakeup { get; }
        public Action? OnTunnelFailedHandler { get; set; }
        public int? Metric { get; set; }
        public int ForceReconnect = 0;

        public ConnectionDetails(IAgent agent, IVPNConfig config, string gatewayUUID, int? metric)
        {
            Agent = agent;
            Config = config;
            Reconnect = false;
            GatewayUUID = gatewayUUID;
            Metric = metric;
            Cts = new CancellationTokenSource();
            // The count starts at 0 with a maximum of 1, so a waiter blocks until Release is
            // called, and a second Release before any wait throws SemaphoreFullException.
            Wakeup = new SemaphoreSlim(0, 1);
        }
    }
}
