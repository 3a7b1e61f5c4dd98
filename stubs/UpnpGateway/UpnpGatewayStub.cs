// Stand-in for a home router's UPnP Internet Gateway Device, which is hardware and cannot be had
// here. It answers the SSDP search, serves a device description with a WANIPConnection service and
// keeps a port-mapping table for the AddPortMapping and DeletePortMapping SOAP actions. It forwards
// nothing.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace UpnpGateway;

public sealed class UpnpGatewayStub : IDisposable
{
    private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private readonly UdpClient _ssdp;
    private readonly HttpListener _http = new();
    private readonly string _baseUrl;
    private readonly CancellationTokenSource _stop = new();

    public record Mapping(string InternalClient, int InternalPort, string Description, int LeaseSeconds);

    /// <summary>Keyed by external port and protocol, as a gateway keys them.</summary>
    public ConcurrentDictionary<(int ExternalPort, string Protocol), Mapping> Mappings { get; } = new();

    /// <summary>Where the SSDP search is answered.</summary>
    public IPEndPoint SsdpEndpoint => (IPEndPoint)_ssdp.Client.LocalEndPoint!;

    public UpnpGatewayStub(IPAddress address)
    {
        // Binds an ephemeral unicast port instead of joining the SSDP multicast group on port 1900
        // as a real gateway does, so searches must go straight to SsdpEndpoint.
        _ssdp = new UdpClient(new IPEndPoint(address, 0));
        var probe = new TcpListener(address, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _baseUrl = $"http://{address}:{port}/";
        _http.Prefixes.Add(_baseUrl);
        _http.Start();
        _ = AnswerSearchesAsync();
        _ = ServeHttpAsync();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _ssdp.Dispose();
        _http.Close();
    }

    private async Task AnswerSearchesAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var search = await _ssdp.ReceiveAsync(_stop.Token);
                var text = Encoding.ASCII.GetString(search.Buffer);
                if (!text.StartsWith("M-SEARCH") || !(text.Contains("InternetGatewayDevice") || text.Contains("ssdp:all"))) continue;
                var reply = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\n" +
                    "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                    "USN: uuid:grass-gateway-stub::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                    $"LOCATION: {_baseUrl}description.xml\r\n\r\n");
                await _ssdp.SendAsync(reply, search.RemoteEndPoint);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
    }

    private async Task ServeHttpAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }

            var (status, body) = context.Request.HttpMethod == "GET"
                ? (200, Description())
                : Control(context.Request.Headers["SOAPAction"] ?? "", await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        }
    }

    /// <summary>
    /// A real gateway's description also gives a UDN, friendlyName and each service's serviceId,
    /// SCPDURL and eventSubURL; here only type and control URL exist.
    /// </summary>
    private static string Description() => $"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <device>
            <deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>
            <deviceList><device>
              <deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
              <deviceList><device>
                <deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
                <serviceList><service>
                  <serviceType>{ServiceType}</serviceType>
                  <controlURL>/control/wanip</controlURL>
                </service></serviceList>
              </device></deviceList>
            </device></deviceList>
          </device>
        </root>
        """;

    private (int Status, string Body) Control(string soapAction, string request)
    {
        var action = soapAction.Trim('"').Split('#').Last();
        var arguments = XDocument.Parse(request).Descendants().Where(e => !e.HasElements)
            .ToDictionary(e => e.Name.LocalName, e => e.Value);
        var key = (int.Parse(arguments.GetValueOrDefault("NewExternalPort", "0")), arguments.GetValueOrDefault("NewProtocol", ""));
        switch (action)
        {
            case "AddPortMapping":
                // Overwrites any existing entry and never expires it, while a real gateway drops a
                // mapping when its nonzero lease runs out.
                Mappings[key] = new Mapping(arguments["NewInternalClient"], int.Parse(arguments["NewInternalPort"]),
                    arguments.GetValueOrDefault("NewPortMappingDescription", ""), int.Parse(arguments.GetValueOrDefault("NewLeaseDuration", "0")));
                return (200, Envelope($"<u:AddPortMappingResponse xmlns:u=\"{ServiceType}\"/>"));
            case "DeletePortMapping" when Mappings.TryRemove(key, out _):
                return (200, Envelope($"<u:DeletePortMappingResponse xmlns:u=\"{ServiceType}\"/>"));
            case "DeletePortMapping":
                return (500, Fault(714, "NoSuchEntryInArray"));
            default:
                return (500, Fault(401, "Invalid Action"));
        }
    }

    private static string Envelope(string body) =>
        $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{body}</s:Body></s:Envelope>";

    private static string Fault(int code, string description) => Envelope(
        $"<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode><errorDescription>{description}</errorDescription></UPnPError></detail></s:Fault>");
}
