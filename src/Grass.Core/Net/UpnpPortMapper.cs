/*
 * Finds a UPnP gateway by sending an SSDP search, taking the LOCATION header from each reply and
 * reading that device description until a WAN IP or PPP connection service turns up. Discovery
 * stores the service's control URL, its service type and the LAN address that routes to the
 * gateway, and the mapping calls build SOAP envelopes from that state. Until DiscoverAsync has
 * succeeded, SoapAsync sends nothing and returns false. The failures that are caught are logged
 * through Log and reported as false.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Grass.Core.Net;

/// <summary>
/// Asks the home router (a UPnP Internet Gateway Device) to forward the gRPC port, so peers reach
/// this node without hole punching.
/// </summary>
public class UpnpPortMapper : IDisposable
{
    /// <summary>
    /// Prefixes, so either service at any version suffix matches; the first matching service in
    /// document order is used.
    /// </summary>
    private static readonly string[] ConnectionServices = ["urn:schemas-upnp-org:service:WANIPConnection:", "urn:schemas-upnp-org:service:WANPPPConnection:"];
    /// <summary>
    /// This timeout alone bounds each SOAP call, since SoapAsync passes no cancellation token.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Null until a description has been read; a later successful discovery overwrites all three
    /// fields.
    /// </summary>
    private Uri? _controlUrl;
    private string? _serviceType;
    private IPAddress? _lanAddress;

    public Action<string>? Log { get; set; }

    /// <summary>
    /// Where the SSDP search goes: GRASS_SSDP_ENDPOINT ("host:port") when set, else the SSDP
    /// multicast group.
    /// </summary>
    public IPEndPoint DiscoveryEndpoint { get; set; } =
        IPEndPoint.TryParse(Environment.GetEnvironmentVariable("GRASS_SSDP_ENDPOINT") ?? "", out var configured)
            ? configured
            : new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>Searches for a gateway and reads its port-mapping service; false when none answers in time.</summary>
    public async Task<bool> DiscoverAsync(TimeSpan timeout)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var search = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {DiscoveryEndpoint}\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "MX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        await udp.SendAsync(search, DiscoveryEndpoint);

        using var deadline = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(deadline.Token);
                // "LOCATION:" is nine characters, so [9..] leaves the URL; the match ignores case
                // because gateways differ in header case.
                var location = Encoding.ASCII.GetString(reply.Buffer).Split("\r\n")
                    .FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))?[9..].Trim();
                // A reply without a usable connection service is skipped, and the loop waits for
                // the next reply; the same deadline also bounds the description download.
                if (location != null && await ReadDescriptionAsync(new Uri(location), deadline.Token))
                    return true;
            }
        }
        catch (OperationCanceledException) { }
        catch (SocketException ex) { Log?.Invoke($"[UPnP] Search failed: {ex.Message}"); }
        // Reached on timeout or a logged socket error.
        return false;
    }

    /// <summary>Forwards TCP port to the same port on this host's LAN address for the lease.</summary>
    public async Task<bool> CreateMappingAsync(int port, string description, int leaseSeconds) =>
        await SoapAsync("AddPortMapping",
            ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", "TCP"),
            ("NewInternalPort", port.ToString()), ("NewInternalClient", _lanAddress?.ToString() ?? ""),
            ("NewEnabled", "1"), ("NewPortMappingDescription", description), ("NewLeaseDuration", leaseSeconds.ToString()));

    /// <summary>Adding the same mapping again restarts its lease.</summary>
    public Task<bool> RenewAsync(int port, string description, int leaseSeconds) => CreateMappingAsync(port, description, leaseSeconds);

    /// <summary>
    /// Removes the TCP forward of this external port; false when no gateway was discovered.
    /// </summary>
    public Task<bool> DeleteMappingAsync(int port) =>
        SoapAsync("DeletePortMapping", ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", "TCP"));

    public void Dispose()
    {
        // Only HttpRequestException is caught in SoapAsync, so a mapping call made after this
        // throws.
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task<bool> ReadDescriptionAsync(Uri location, CancellationToken ct)
    {
        try
        {
            var description = XDocument.Parse(await _http.GetStringAsync(location, ct));
            var service = description.Descendants().Where(e => e.Name.LocalName == "service")
                .FirstOrDefault(s => ConnectionServices.Any(c => Child(s, "serviceType")?.StartsWith(c) == true));
            if (service == null) return false;

            var baseUrl = description.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value;
            // A non-empty URLBase is the base for a relative controlURL; otherwise the
            // description's own location is.
            _controlUrl = new Uri(string.IsNullOrEmpty(baseUrl) ? location : new Uri(baseUrl), Child(service, "controlURL"));
            _serviceType = Child(service, "serviceType");
            // The address facing the gateway becomes NewInternalClient, so the router forwards to
            // the right interface of a multi-homed host.
            _lanAddress = LanAddressToward(_controlUrl.Host);
            Log?.Invoke($"[UPnP] Gateway at {_controlUrl}, this host is {_lanAddress}");
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Xml.XmlException or UriFormatException)
        {
            Log?.Invoke($"[UPnP] Unreadable gateway description at {location}: {ex.Message}");
            return false;
        }
    }

    private static string? Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

    /// <summary>The local address the route to the gateway leaves from; a UDP connect sends nothing.</summary>
    private static IPAddress LanAddressToward(string gatewayHost)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket only picks a route, so its local endpoint shows the interface
        // that reaches the gateway; port 1900 just gives the connect a destination.
        probe.Connect(gatewayHost, 1900);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    private async Task<bool> SoapAsync(string action, params (string Name, string Value)[] arguments)
    {
        if (_controlUrl == null || _serviceType == null) return false;
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        // The service type doubles as the XML namespace of the action element, bound to the "u"
        // prefix.
        XNamespace service = _serviceType;
        var envelope = new XElement(soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", soap),
            new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(soap + "Body",
                new XElement(service + action, new XAttribute(XNamespace.Xmlns + "u", service),
                    arguments.Select(a => new XElement(a.Name, a.Value)))));
        using var request = new HttpRequestMessage(HttpMethod.Post, _controlUrl)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
        };
        // The header value is quoted as "serviceType#action", e.g. the connection service's type
        // followed by #AddPortMapping.
        request.Headers.Add("SOAPAction", $"\"{_serviceType}#{action}\"");
        try
        {
            using var response = await _http.SendAsync(request);
            // Both callers pass NewExternalPort second, so arguments[1] is the port being mapped
            // or deleted.
            Log?.Invoke($"[UPnP] {action} port {arguments[1].Value}: {(int)response.StatusCode}");
            // Any non-success status, including a SOAP fault sent with 500, gives false.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            Log?.Invoke($"[UPnP] {action} failed: {ex.Message}");
            return false;
        }
    }
}
