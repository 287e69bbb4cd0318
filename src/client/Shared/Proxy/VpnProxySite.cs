/*
 * Represents one VPN site in the proxy: it chooses a gateway by app health and weight, opens a
 * tunnel through SslWrapper, and handles the control messages that arrive on that tunnel. Connect
 * must run before HandleControlPacket or SendTo, because both use the gateway and the tunnel
 * handle that Connect stores. Incoming control packets update the site status on the
 * ProxyVpnDevice, answer pings, and pass JSON-RPC text to the device. Fragments are reassembled
 * and fed back into the same handler, and route lists become add and remove calls on the device.
 * SendTo builds outgoing JSON-RPC packets, compressing larger ones and splitting those too big for
 * a 16-bit length field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Enforcement;
using Shared.Ssl;
using Shared.Extensions;
using Shared.Utility;
using Shared.Utility.Url;
using System.Text.Json.Serialization;
using Shared.Vpn;
using Shared.JsonRPC;

namespace Shared.Proxy
{
    /// <summary>
    /// Serialized properties mirror the VpnSite the object is built from; the underscore fields
    /// hold tunnel, gateway and reassembly state that lasts across control packets.
    /// </summary>
    public class VpnProxySite
    {
        private const string _debugName = "VPN Proxy Site";

        [JsonPropertyName("Name")]
        public string Name { get; set; }
        /// <summary>
        /// Ip4 and Ip6 are left out of written JSON when null; a null value also makes route
        /// parsing drop every dynamic route of that address family.
        /// </summary>
        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] 
        public string Ip4 { get; set; }
        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string Ip6 { get; set; }
        [JsonPropertyName("Routes")]
        public List<string> Routes { get; set; }
        [JsonPropertyName("Gateways")]
        public List<VpnGateway> Gateways { get; set; }
        [JsonPropertyName("ExcludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }
        [JsonPropertyName("SpaConfigWithMode")]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }
        [JsonPropertyName("EntitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
        [JsonPropertyName("ProxySiteId")]
        public long ProxySiteId { get; set; }

        /// <summary>
        /// These return the live lists that UpdateDynamicRoutes replaces on each routes message, so
        /// a caller keeping an older reference still holds the previous set.
        /// </summary>
        public List<string> DynamicRoutes => _dynamicRoutes;
        public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;
        public uint Tunnel => _tunnel;

        /// <summary>
        /// Every control packet starts with a four-byte header: a type byte, a subtype byte, then
        /// the payload length as a big-endian 16-bit value. JSON-RPC and route payloads then begin
        /// with a one-byte compression code.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;
        /// <summary>
        /// A fragment payload starts with the inner subtype, the compression code, and a big-endian
        /// 32-bit count of data bytes still to come after this fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;
        /// <summary>
        /// Used only as the size ceiling for DTLS tunnels in SendTo.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16384;
        /// <summary>
        /// 65535 - 6 = 65529 data bytes, so a fragment's payload (six-byte header plus data) still
        /// fits the 16-bit length field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = (1 << 16) - 1 - CTRL_FRAGMENT_HDR_SIZE;
        /// <summary>
        /// 65539 bytes: the four-byte header plus the largest 16-bit payload, which is the size of
        /// the buffer SendTo reuses for every fragment.
        /// </summary>
        private const int MAX_PACKET_SIZE = (1 << 16) + CTRL_MSG_HDR_SIZE - 1;

        // Vpn subtypes
        private const byte VpnTypeCtrl = 250;
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;

        // Vpn message compressions
        private const byte Uncompressed = 0;
        private const byte ZlibCompression = 2;

        // IP routes.
        private const byte IpRouteInet4 = 4;
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Handle returned by shim_connect; 0 means no tunnel is open, and Connect, Logout and
        /// CloseTunnel test for that.
        /// </summary>
        private uint _tunnel = 0;
        /// <summary>
        /// Set by Connect and read by the READY, app health and SendTo paths, so those paths need
        /// Connect to have run first.
        /// </summary>
        private VpnGateway _currentVpnGateway;
        private string _currentHost;
        private string _currentIP;
        /// <summary>
        /// Set when a RULES message arrives and cleared by CloseTunnel.
        /// </summary>
        private bool _tunnelRulesReady;
        private ProxyVpnDevice _vpn;

        // For VpnSubTypeFragment messages.
        private byte[] fragmentPacket;
        /// <summary>
        /// fragmentPacketPos counts data bytes copied so far, with 0 meaning no message is being
        /// reassembled; fragmentTotalLength is the full data length fixed by the first fragment.
        /// </summary>
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype = 0;
        private byte fragmentCompression = 0;

        // The DynamicRoutes are handled separately to not mutate Routes.
        private List<string> _dynamicRoutes = new List<string>();
        /// <summary>
        /// Each list starts empty and is replaced as a whole, never edited in place, by
        /// UpdateDynamicRoutes.
        /// </summary>
        private List<string> _dynamicExcludedRoutes = new List<string>();

        /// <summary>
        /// Copies the site's settings. The list properties get the same List objects as the
        /// VpnSite, so changes made through either are seen by both. ProxySiteId stays -1 until
        /// something sets it, and that value is passed with every route add or remove.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;

            _tunnelRulesReady = false;
            ProxySiteId = -1;
            _vpn = vpn;
        }

        /// <summary>
        /// Returns an IP literal unchanged; otherwise resolves the name through DNSLookup and picks
        /// one of the returned addresses at random. SocketException, IOException, and an
        /// AggregateException holding only SocketExceptions are logged and give an empty string.
        /// Handle rethrows an AggregateException that holds any other exception type.
        /// </summary>
        private string Lookup(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                return host;
            }

            try
            {
                IPHostEntry hostEntry;
                DNSLookup.Resolve(host, 10, out hostEntry);
                var rand = new Random();
                return hostEntry.AddressList[rand.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                Ssl.SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }
            catch (AggregateException e)
            {
                e.Handle(e =>
                {
                    if (e is SocketException)
                    {
                        Ssl.SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                        return true;

                    }
                    return false;
                });
            }
            catch (System.IO.IOException ioe)
            {
                Ssl.SslWrapper.shim_log_device("lookup of " + host + " failed: " + ioe.Message);
            }

            return "";
        }

        /// <summary>
        /// Only gateways whose AppsUnhealthy equals the lowest value and that failed at least 30
        /// seconds ago can be picked, each with probability proportional to Weight. If their
        /// weights sum to zero, it falls back to the earliest DeadAt when the minimum is 0,
        /// otherwise to the fewest unhealthy apps; ties keep the earlier gateway in the list.
        /// Gateways must be non-empty, since Min throws on an empty sequence.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // Prefer the gateways with the fewest unhealthy apps.
            uint minimum = Gateways.Min(gw => gw.AppsUnhealthy);

            // Don't put dead ones back in rotation for 30 seconds.
            int weight = 0;
            // The first pass only sums the weights of eligible gateways, so that the random draw
            // below has its range.
            foreach (VpnGateway gw in Gateways)
                if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) &&
                    (gw.AppsUnhealthy <= minimum))
                    weight += gw.Weight;

            // Pick one at random according to the gateway weights.
            if (weight > 0)
            {
                var rand = new Random();
                // Example: eligible weights 1 and 3 give a total of 4. A draw of 0 picks the first
                // gateway, because its running sum 1 exceeds 0; a draw of 1, 2 or 3 passes it and
                // picks the second, whose running sum is 4.
                int gwIndex = rand.Next(0, weight);

                weight = 0;
                foreach (VpnGateway gw in Gateways)
                    if ((DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30) &&
                        (gw.AppsUnhealthy <= minimum))
                    {
                        // This loop must use the same eligibility test as the summing loop, or the
                        // running sums would not match the drawn range.
                        weight += gw.Weight;
                        if (weight > gwIndex)
                            return gw;
                    }
            }

            // None available, fall back to the one that died longest ago,
            // or to the one with the fewest unhealthy apps.
            if (minimum == 0)
                return Gateways.Aggregate((VpnGateway)null, (best, next) => (best == null || best.DeadAt > next.DeadAt) ? next : best, best => best);
            else
                return Gateways.Aggregate((VpnGateway)null, (best, next) => (best == null || best.AppsUnhealthy > next.AppsUnhealthy) ? next : best, best => best);
        }

        public VpnErrorCode Connect(string p12, string ca)
        {
            _currentVpnGateway = PickGateway();
            // Clearing the chosen gateway's health counts and DeadAt means its earlier penalties
            // no longer count against it while it is in use.
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            _currentVpnGateway.DeadAt = DateTime.MinValue;
            // Lookup gives an empty string when resolution fails, so the IP passed to shim_connect
            // can be empty.
            _currentIP = Lookup(_currentVpnGateway.Hostname) ?? "";
            // The hostname is passed only when it differs from the resolved address; a gateway
            // configured by IP literal gets an empty host.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
            VpnDriverError errorCode;
            _tunnel = Ssl.SslWrapper.shim_connect(Name, _currentHost, _currentIP,
                _currentVpnGateway.Port, 30, true,
                _currentVpnGateway.Protocol.Equals("dtls"), p12, ca, SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name,
                SpaConfigWithMode?.Key, null, Utility.Version.ApplicationVersion.Current().Version, out errorCode);

            // A zero handle or any error code counts as failure. DeadAt is then set to now, which
            // keeps this gateway out of PickGateway for 30 seconds.
            if (_tunnel == 0 || errorCode.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, errorCode.VpnErrorCode);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {errorCode.ToLogString()}"));
                // A handle can come back even when an error is reported; it is disconnected here
                // so that _tunnel ends as 0.
                if (_tunnel != 0)
                {
                    Ssl.SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                // Connected only means the tunnel is open; the status becomes Up later, when a
                // READY control message arrives.
                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }
            return errorCode.VpnErrorCode;
        }

        /// <summary>
        /// Only logs, and only when a tunnel is open; closing the tunnel is left to CloseTunnel.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog($"Logging out from Site '{Name}'"));
            }
        }

        /// <summary>
        /// Reports the site Down by default, then disconnects the tunnel if one is open. Pass false
        /// to skip the status update.
        /// </summary>
        public void CloseTunnel(bool sendStatus = true)
        {
            if (sendStatus)
            {
                _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }
            // The rules flag is cleared even when no tunnel is open.
            _tunnelRulesReady = false;
            if (_tunnel == 0)
                return;

            Log.Info(_debugName.CreateCallerLog($"Closing VpnTunnel from Site '{Name}'"));

            // The handle is copied and _tunnel is zeroed before shim_disconnect, so any later
            // check of _tunnel sees the tunnel as closed.
            var tunnel = _tunnel;
            _tunnel = 0;
            Ssl.SslWrapper.shim_disconnect(tunnel);
        }

        static bool IsIP4Routeable(byte[] addr)
        {
            if ((addr[0] == 0) /* 0.0.0.0/8 */ ||
                (addr[0] == 127) /* 127.0.0.0/8 */ ||
                ((addr[0] == 255) && (addr[1] == 255) && (addr[2] == 255) && (addr[3] == 255)) /* 255.255.255.255/32 */ ||
                ((addr[0] & 0xF0) == 224) /* 224.0.0.0/4 */ ||
                ((addr[0] == 169) && (addr[1] == 254)) /* 169.254.0.0/16 */)
                return false;
            return true;
        }

        /// <summary>
        /// Expects 16 address bytes in network order. An address rejected by the prefix tests or
        /// the zero-address tests never becomes a dynamic route.
        /// </summary>
        static bool IsIP6Routeable(byte[] addr)
        {
            if ((addr[0] == 255) /* ff00::/8 */ ||
                ((addr[0] == 254) && (addr[1] & 0xc0) == 128) /* fe80::/10 */ ||
                ((addr[0] == 32) && (addr[1] == 1 || addr[1] == 2)) /* 2001::/16 and 2002::/16 */)
                return false;

            int i;
            // i ends at the first nonzero byte: 16 for ::, and 15 for ::1 or ::2. Only the last
            // byte's value then separates ::1, which is rejected, from ::2, which is kept.
            for (i = 0; i < 16; i++)
                if (addr[i] != 0)
                    break;

            if ((i == 16) || ((i == 15) && (addr[15] == 1))) /* :: or ::1 */
                return false;

            return true;
        }

        /// <summary>
        /// Dispatches on the subtype at packet[1]. With checkHeader the big-endian length at
        /// packet[2..3] must match len exactly; without it the payload is taken as len - 4, which
        /// reassembled fragments rely on because their length bytes are zero. Packets shorter than
        /// the four-byte header are ignored. Ping replies, fragments and app health can send,
        /// recurse or reconnect.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
                return;
            int payloadLen;
            if (checkHeader)
            {
                // Big-endian example: bytes 0x01 0x2C give 1 * 256 + 44 = 300 payload bytes, so
                // len must be 304.
                payloadLen = packet[2] * 256 + packet[3];
                if (CTRL_MSG_HDR_SIZE + payloadLen != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                payloadLen = len - CTRL_MSG_HDR_SIZE;
            }

            switch (packet[1])
            {
                case VpnSubTypeReady:
                    Log.Debug(_debugName.CreateCallerLog("READY"));
                    // Needs _currentVpnGateway from Connect, since the gateway Id is sent with the
                    // Up status.
                    _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                    break;

                case VpnSubTypeIpStates:
                    break;

                case VpnSubTypePing:
                    Log.Debug(_debugName.CreateCallerLog("PING"));
                    // The reply reuses the caller's buffer with only the subtype changed, echoing
                    // the same len bytes. The caller's packet is modified.
                    packet[1] = VpnSubTypePong;
                    Ssl.SslWrapper.shim_write(_tunnel, packet, len);
                    Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                    break;

                case VpnSubTypePong:
                    Log.Debug(_debugName.CreateCallerLog("PONG"));
                    break;

                case VpnSubTypeRulesInPlace:
                    Log.Debug(_debugName.CreateCallerLog("RULES"));
                    if (!_tunnelRulesReady)
                    {
                        // Repeated RULES messages leave the flag set.
                        _tunnelRulesReady = true;
                    }
                    break;

                case VpnSubTypeJsonRpc:
                    Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                    // At least two payload bytes are needed: the compression code and one data
                    // byte.
                    if (payloadLen < 2)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                        break;
                    }

                    byte compression = packet[4];
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                    var jsonrpcData = packet;
                    var jsonrpcDataStart = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    // After this decrement payloadLen counts only the JSON bytes that follow the
                    // compression code.
                    payloadLen--;
                    switch (compression)
                    {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));

                            // The output buffer is 64 times the compressed size, for example 19200
                            // bytes for 300 compressed bytes. A negative result from shim_unpack
                            // drops the message.
                            var unpacked = new byte[payloadLen * 64];
                            var unpackedLen = SslWrapper.shim_unpack(compression, jsonrpcData, jsonrpcDataStart, payloadLen, unpacked, unpacked.Length);
                            if (unpackedLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                                return;
                            }
                            payloadLen = unpackedLen;
                            jsonrpcData = unpacked;
                            jsonrpcDataStart = 0;
                            break;
                        default:
                            {
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                            }
                    }

                    // The payload is decoded as UTF-8 and handed to the device with the site name.
                    _vpn.SendTo(Name, Encoding.UTF8.GetString(jsonrpcData, jsonrpcDataStart, payloadLen));
                    break;

                case VpnSubTypeRoutes:
                case VpnSubTypeExcludedRoutes:
                    Log.Debug(_debugName.CreateCallerLog("ROUTES"));

                    // Both routes messages are dropped unless entitlement-based routing is on, so
                    // the dynamic lists then stay as they are.
                    if (!EntitlementBasedRouting)
                    {
                        // Ignore the routes message, since the webserver will do the routing.
                        break;
                    }

                    // An empty payload counts as uncompressed with no data. It yields an empty
                    // list, and UpdateDynamicRoutes then removes every earlier dynamic route of
                    // that kind.
                    byte routeCompression = payloadLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                    Log.Debug(_debugName.CreateCallerLog($"Compression '{routeCompression}'"));
                    var routeData = packet;
                    int routeDataStart = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    int routeDataLen = payloadLen > 0 ? payloadLen - 1 : 0;
                    switch (routeCompression)
                    {
                        case Uncompressed:
                            break;
                        case ZlibCompression:
                            Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));

                            var unpacked = new byte[routeDataLen * 64];
                            var unpackedLen = SslWrapper.shim_unpack(routeCompression, routeData, routeDataStart, routeDataLen, unpacked, unpacked.Length);
                            if (unpackedLen < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                                return;
                            }
                            routeDataLen = unpackedLen;
                            routeData = unpacked;
                            routeDataStart = 0;
                            break;
                        default:
                            {
                                Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                                return;
                            }
                    }

                    var routes = new List<string>();
                    var routeDataEnd = routeDataLen + routeDataStart;
                    int i = routeDataStart;

                    while (i < routeDataEnd)
                    {
                        if (i + 2 > routeDataEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {i}/{routeDataEnd}"));
                            break;
                        }
                        byte routeType = routeData[i];
                        int routeMask = routeData[i + 1];
                        i += 2;

                        string newroute = null;
                        if (routeType == IpRouteInet4 && routeMask >= 0 && routeMask <= 32)
                        {
                            if (i + 4 > routeDataEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {i}/{routeDataEnd}"));
                                break;
                            }
                            var route = new byte[4];
                            Array.Copy(routeData, i, route, 0, 4);
                            // A record still consumes its bytes when it is skipped because the
                            // family's site address is null, the prefix is 0, or the address is
                            // not routable.
                            if (Ip4 != null && routeMask > 0 && IsIP4Routeable(route))
                                newroute = new IPAddress(route)?.ToString() + "/" + routeMask.ToString();
                            i += 4;
                        }
                        else if (routeType == IpRouteInet6 && routeMask >= 0 && routeMask <= 128)
                        {
                            if (i + 16 > routeDataEnd)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {i}/{routeDataEnd}"));
                                break;
                            }
                            var route = new byte[16];
                            Array.Copy(routeData, i, route, 0, 16);
                            if (Ip6 != null && routeMask > 0 && IsIP6Routeable(route)) {
                                newroute = new IPAddress(route)?.ToString() + "/" + routeMask.ToString();
                            }
                            i += 16;
                        }
                        else
                        {
                            // An unknown family, an out-of-range prefix or a truncated record
                            // stops parsing, but routes read before that point are still applied
                            // below.
                            Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                            break;
                        }
                        // Duplicate records in one message are added once.
                        if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                        {
                            routes.Add(newroute);
                            Log.Debug(("Got dynamic route: " + newroute));
                        }
                    }

                    // Subtype ExcludedRoutes updates the excluded list, and subtype Routes updates
                    // the normal list.
                    UpdateDynamicRoutes(routes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;

                case VpnSubTypeFragment:
                    // A payload of 11 bytes or fewer, which leaves at most five data bytes after
                    // the fragment header, is dropped and discards any partial reassembly.
                    if (payloadLen <= (CTRL_FRAGMENT_HDR_SIZE + 5))
                    {
                        Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // totalLen is the number of data bytes that will follow this fragment, so 0
                    // marks the last one.
                    var totalLen = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    var thisLen = (uint)(payloadLen - CTRL_FRAGMENT_HDR_SIZE);
                    if (fragmentPacketPos == 0)
                    {
                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        // The first fragment fixes the subtype, compression and full length. The
                        // buffer leaves room for the four-byte header plus the compression byte
                        // ahead of the data.
                        fragmentTotalLength = totalLen + thisLen;
                        fragmentPacket = new byte[1 + CTRL_MSG_HDR_SIZE + fragmentTotalLength];
                    }
                    else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype ||
                        packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression ||
                        fragmentTotalLength - fragmentPacketPos != totalLen + thisLen)
                    {
                        // Reached when the subtype or compression differs from the first fragment,
                        // or the remaining count disagrees with what is still expected. Example:
                        // 100000 bytes expected, 65529 received, then a fragment claiming 50000
                        // remaining fails the check.
                        Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }
                    // Data goes after the five rebuilt header bytes, at the current position.
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket, 1 + CTRL_MSG_HDR_SIZE + fragmentPacketPos, thisLen);
                    fragmentPacketPos += thisLen;
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // The length bytes are zeroed because the total can exceed 16 bits; the
                        // rebuilt packet is therefore parsed with checkHeader false, taking its
                        // payload as compression byte plus data.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;
                        HandleControlPacket(fragmentPacket, (int)(1 + CTRL_MSG_HDR_SIZE + fragmentTotalLength), checkHeader: false);

                        // Reassembly state is cleared after the rebuilt message is handled, so the
                        // next fragment starts a new message.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;

                case VpnSubTypeStatistics:
                    break;

                case VpnSubTypeAppHealth:
                    // Health reports are used only when there is another gateway to switch to.
                    if (Gateways.Count > 1)
                    {
                        // The payload must be exactly 9 bytes; big-endian totals are read at
                        // offset 5 and unhealthy counts at offset 9.
                        if (payloadLen == 4 + 5)
                        {
                            _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 1);
                            _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 5);
                            _currentVpnGateway.AppsHealthTime = DateTime.Now;
                            Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                            // When another gateway looks healthier, the device is asked to
                            // reconnect this site.
                            if (!CheckAppHealth())
                            {
                                _vpn.ReconnectSite(this);
                            }
                        }
                        else
                        {
                            Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false when some gateway that has not failed in the last 120 seconds reports
        /// fewer unhealthy apps than the current one. Reports older than 600 seconds are first
        /// reset to zero, so an expired gateway counts as fully healthy. Needs Connect to have set
        /// the current gateway.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;

            // Reset old app healths
            foreach (var gw in Gateways)
            {
                // DateTime.MinValue marks a gateway with no report, and such gateways are left
                // alone.
                if (gw.AppsHealthTime > DateTime.MinValue)
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
            }

            // Check remote gateway app health against current.
            foreach (var gw in Gateways)
            {
                // The current gateway never triggers this against itself, since its count is not
                // less than its own. A never-failed gateway has DeadAt at MinValue and always
                // passes the 120-second test.
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120)
                    if (gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                    {
                        Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                        return false;
                    }
            }
            return true;
        }

        /// <summary>
        /// Reads four bytes big-endian. Example: 00 00 01 2C gives 300.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return ((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | (uint)(x[pos + 3]);
        }

        /// <summary>
        /// Compares the new list with the previous one of the same kind. Routes that are gone are
        /// removed from the device, and new ones are added. Entries that also appear in the static
        /// Routes list are never added or removed. Example: previous [A, B] and new [B, C] remove A
        /// and add C.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            var targetList = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            // Remove routes that disappeared (including short lived ones)
            foreach (var route in targetList)
                if (!routes.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                        _vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                    else
                        _vpn.RemoveSiteRoute(ProxySiteId, route);
                }

            // Add new routes.
            foreach (var route in routes)
                if (!targetList.Exists(x => x.Equals(route)) && !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was added, updating in SdpProxy"));
                    if (excluded)
                        _vpn.AddSiteExcludedRoute(ProxySiteId, route);
                    else
                        _vpn.AddSiteRoute(ProxySiteId, route);
                }

            // The new list object replaces the old one, so the next message is compared against
            // it.
            if (excluded)
                _dynamicExcludedRoutes = routes;
            else
                _dynamicRoutes = routes;
        }

        /// <summary>
        /// Returns true only when every byte of the packet, or of every fragment, was written. A
        /// message over 100 bytes is offered to zlib first. Too-large messages on a DTLS gateway
        /// return false without sending.
        /// </summary>
        public bool SendTo(string msg)
        {
            byte[] sndbuf = Encoding.UTF8.GetBytes(msg);
            var len = sndbuf.Length;
            // Layout: four-byte header, one compression byte, then the UTF-8 text. The length
            // bytes are filled in only on the single-packet path.
            var packet = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];

            packet[0] = VpnTypeCtrl;
            packet[1] = VpnSubTypeJsonRpc;
            packet[4] = Uncompressed;
            Buffer.BlockCopy(sndbuf, 0, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);

            if (len > 100)
            {
                // Try compressing.
                var compressed = SslWrapper.shim_pack(ZlibCompression, sndbuf, len, packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
                if (compressed > 0)
                {
                    len = compressed;
                    packet[4] = ZlibCompression;
                }
            }
            // From here len includes the compression byte, matching the payload length field.
            len++;

            bool retval = false;
            // The DTLS ceiling is checked before fragmentation, so a DTLS tunnel never sends
            // fragments.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
                return retval;
            }
            else if (len > (1 << 16) - 1)
            {
                // More than 65535 payload bytes cannot fit the 16-bit length field, so the data is
                // split into fragment messages.
                retval = true;
                int pos_fragment = 0;
                // The compression byte is taken back out of len because fragments carry it in
                // their own header (fragment[5]).
                len--;
                var fragment = new byte[MAX_PACKET_SIZE];
                while (pos_fragment < len)
                {
                    fragment[0] = VpnTypeCtrl;
                    fragment[1] = VpnSubTypeFragment;
                    // Example: 100000 data bytes give a first chunk of 65529 with 34471 bytes left
                    // and a length field of 0xFFFF, then a chunk of 34471 with 0 left.
                    var chunk = len - pos_fragment;
                    if (chunk > MAX_FRAGMENT_DATA_LEN)
                        chunk = MAX_FRAGMENT_DATA_LEN;
                    fragment[2] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) / 256);
                    fragment[3] = (byte)((chunk + CTRL_FRAGMENT_HDR_SIZE) % 256);
                    fragment[4] = VpnSubTypeJsonRpc;
                    fragment[5] = packet[4];
                    var bytesLeft = len - pos_fragment - chunk;
                    fragment[6] = (byte)((bytesLeft >> 24) & 0xFF);
                    fragment[7] = (byte)((bytesLeft >> 16) & 0xFF);
                    fragment[8] = (byte)((bytesLeft >> 8) & 0xFF);
                    fragment[9] = (byte)(bytesLeft & 0xFF);
                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos_fragment, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, chunk);
                    // A short write stops sending the remaining fragments and makes the result
                    // false.
                    var rc = SslWrapper.shim_write(_tunnel, fragment, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + chunk);
                    if (rc != CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + chunk)
                    {
                        retval = false;
                        break;
                    }

                    pos_fragment += chunk;
                }
            }
            else
            {
                // Example: a 50-byte uncompressed message gives len 51, header bytes 0x00 0x33,
                // and 55 bytes written.
                packet[2] = (byte)(len / 256);
                packet[3] = (byte)(len % 256);
                var rc = SslWrapper.shim_write(_tunnel, packet, CTRL_MSG_HDR_SIZE + len);
                retval = rc == CTRL_MSG_HDR_SIZE + len;
            }

            return retval;
        }
    }
}
