using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoRex
{
    public class ConnectionTestResult
    {
        public ConnectionQuality Quality { get; set; }
        public string Host { get; set; } = "";
        public int PacketsSent { get; set; }
        public int PacketsReceived { get; set; }
        public int PacketsLost { get; set; }
        public int LossPercent { get; set; }
        public long MinPing { get; set; }
        public long AveragePing { get; set; }
        public long MaxPing { get; set; }
        public long Jitter { get; set; }
        public string? ApiServerName { get; set; }
        public int ApiNumPlayers { get; set; }
        public int ApiMaxPlayers { get; set; }
        /// <summary>
        /// IcmpBlocked and NoInternet get no recommendations.
        /// </summary>
        public bool NeedsRecommendations =>
            Quality is ConnectionQuality.Poor or ConnectionQuality.Blocked or ConnectionQuality.NoConnection;
    }

    /// <summary>
    /// Pings the primary game server and, when ping gets no reply, tells a blocked ping, a blocked
    /// server and a missing connection apart by the game port and the server list API.
    /// </summary>
    public class ConnectionTestService
    {
        /// <summary>
        /// With 10 packets, LossPercent moves in steps of 10.
        /// </summary>
        private const int PacketCount = 10;
        private const int PingTimeoutMs = 2000;
        private const int HeavyLossPercent = 20;

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static (string ip, string serverName, int port) GetPrimaryServer()
        {
            var server = RemoteConfigService.Current.Config.GameServers?.FirstOrDefault();
            // No configured server gives ("", "", 0).
            return server == null ? ("", "", 0) : (server.Ip, server.Name, server.Port);
        }

        public async Task<ConnectionTestResult> TestAsync(string ip, string serverName, int port, IProgress<int>? progress, CancellationToken token)
        {
            var result = new ConnectionTestResult { Host = ip, PacketsSent = PacketCount };
            var replies = new List<long>();

            using (var ping = new Ping())
            {
                for (int i = 0; i < PacketCount; i++)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // A timeout comes back as a non-success status, and a PingException is
                        // simply counted as a lost packet.
                        PingReply reply = await ping.SendPingAsync(ip, PingTimeoutMs);
                        if (reply.Status == IPStatus.Success)
                            replies.Add(reply.RoundtripTime);
                    }
                    catch (PingException)
                    {
                    }
                    // Pinging covers 0–80 %: the first packet reports 8, the tenth 80.
                    progress?.Report((i + 1) * 80 / PacketCount);
                    if (i < PacketCount - 1)
                        await Task.Delay(200, token);
                }
            }

            result.PacketsReceived = replies.Count;
            result.PacketsLost = PacketCount - replies.Count;
            // Integer division, for example 3 lost → 30.
            result.LossPercent = result.PacketsLost * 100 / PacketCount;
            if (replies.Count > 0)
            {
                result.MinPing = replies.Min();
                result.MaxPing = replies.Max();
                result.AveragePing = (long)Math.Round(replies.Average());
                // Jitter is the mean gap between consecutive received replies. For 20, 30, 25 ms
                // the gaps are 10 and 5, averaging 7.5, which rounds to 8.
                result.Jitter = replies.Count > 1
                    ? (long)Math.Round(replies.Zip(replies.Skip(1), (a, b) => Math.Abs(b - a)).Average())
                    : 0;
            }

            bool gamePortAnswers = false;
            bool serverOnline = false;
            // The port and the API are probed only when no ping came back at all. With any reply,
            // both flags stay false.
            if (replies.Count == 0)
            {
                gamePortAnswers = await ProbeGamePortAsync(ip, port, token);
                progress?.Report(90);
                if (!gamePortAnswers)
                {
                    var info = await QueryServerListAsync(ip, port, token);
                    if (info != null)
                    {
                        serverOnline = true;
                        result.ApiServerName = info.Name;
                        result.ApiNumPlayers = info.NumPlayers;
                        result.ApiMaxPlayers = info.MaxPlayers;
                    }
                }
            }

            result.Quality = Decide(result.PacketsReceived, result.LossPercent, result.AveragePing,
                gamePortAnswers, serverOnline, NetworkInterface.GetIsNetworkAvailable());
            progress?.Report(100);
            return result;
        }

        /// <summary>
        /// Ping results win whenever any reply arrived. Average 150 ms with no loss → Acceptable;
        /// 50 ms with 10 % loss → Acceptable; 50 ms with 20 % loss → Poor. The network check comes
        /// last.
        /// </summary>
        internal static ConnectionQuality Decide(int packetsReceived, int lossPercent, long averagePing,
            bool gamePortAnswers, bool serverOnline, bool networkAvailable)
        {
            if (packetsReceived > 0)
            {
                if (averagePing > 200 || lossPercent >= HeavyLossPercent) return ConnectionQuality.Poor;
                if (averagePing > 100 || lossPercent > 0) return ConnectionQuality.Acceptable;
                return ConnectionQuality.Good;
            }
            if (gamePortAnswers) return ConnectionQuality.IcmpBlocked;
            if (serverOnline) return ConnectionQuality.Blocked;
            if (!networkAvailable) return ConnectionQuality.NoInternet;
            return ConnectionQuality.NoConnection;
        }

        /// <summary>
        /// BF2 servers answer GameSpy queries over UDP; any datagram back counts as an answer.
        /// </summary>
        private static async Task<bool> ProbeGamePortAsync(string ip, int port, CancellationToken token)
        {
            try
            {
                using var udp = new UdpClient();
                // A SocketException here or on receive, such as a refused port, counts as no
                // answer.
                udp.Connect(ip, port);
                await udp.SendAsync(new byte[] { 0xFE, 0xFD, 0x09, 0x45, 0x56, 0x4E, 0x52 }, token);
                // The linked source adds a 2 s limit. Its expiry gives false, while the caller's
                // own cancellation fails the filter and propagates.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(PingTimeoutMs);
                await udp.ReceiveAsync(timeout.Token);
                return true;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static async Task<ServerInfo?> QueryServerListAsync(string ip, int port, CancellationToken token)
        {
            try
            {
                string url = $"{RemoteConfigService.Current.Config.ServerListApiUrl}/{ip}:{port}";
                using var response = await _httpClient.GetAsync(url, token);
                if (!response.IsSuccessStatusCode)
                    return null;
                string content = await response.Content.ReadAsStringAsync(token);
                // A body of null deserializes to null and is treated as the server being offline.
                return JsonSerializer.Deserialize<ServerInfo>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !token.IsCancellationRequested)
            {
                return null;
            }
        }
    }
}
