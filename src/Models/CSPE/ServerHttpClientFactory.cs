using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MobileClientV2.Services;

namespace MobileClientV2.Models.CSPE;

/// <summary>
/// Gives the HttpClient for a server. Servers being checked are not saved yet and carry ID 0, so
/// clients are keyed by address, login and the TLS settings, never by Server.ID.
/// </summary>
public class ServerHttpClientFactory
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly ConfigurationService _configService;
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();

    public ServerHttpClientFactory(ConfigurationService configService)
    {
        _configService = configService;
    }

    public Task<Settings> GetSettingsAsync() => _configService.GetSettingsAsync();

    /// <summary>
    /// A stream client has no request timeout, because live and archive bodies are read for as
    /// long as they are shown.
    /// </summary>
    public async Task<HttpClient> GetClientAsync(Server server, bool stream = false)
    {
        var settings = await GetSettingsAsync();
        var protocol = string.IsNullOrWhiteSpace(server.Protocol) ? "http" : server.Protocol.Trim().ToLowerInvariant();
        var key = string.Join("\n", protocol, server.IP, server.Port, server.Username, server.Password, stream,
            settings.ClientID, settings.AllowInvalidServerCertificate, settings.IsMtlsEnabled,
            settings.MtlsCertificatePath, settings.MtlsCertificatePassword);

        return _clients.GetOrAdd(key, _ =>
        {
            var handler = new HttpClientHandler();
            if (settings.AllowInvalidServerCertificate)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            if (settings.IsMtlsEnabled)
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                try
                {
                    handler.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12FromFile(
                        settings.MtlsCertificatePath, settings.MtlsCertificatePassword));
                }
                catch (Exception e) when (e is CryptographicException or IOException or ArgumentException)
                {
                    // A certificate that cannot be read (wrong password, none picked) fails the
                    // request as a refused connection does.
                    throw new HttpRequestException(e.Message, e);
                }
            }

            var client = new HttpClient(handler)
            {
                BaseAddress = new UriBuilder(protocol, server.IP, server.Port).Uri,
                Timeout = stream ? Timeout.InfiniteTimeSpan : RequestTimeout
            };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{server.Username}:{server.Password}")));
            client.DefaultRequestHeaders.Add("X-Client-ID", settings.ClientID.ToString());
            return client;
        });
    }

    /// <summary>
    /// With stream set the call returns as soon as the headers arrive and the body is read as it
    /// comes.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(Server server, HttpMethod method, string path,
        object? json = null, bool stream = false, CancellationToken token = default)
    {
        var client = await GetClientAsync(server, stream);
        var request = new HttpRequestMessage(method, path);
        if (json is not null)
            request.Content = JsonContent.Create(json, options: JsonOptions);

        return await client.SendAsync(request,
            stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, token);
    }
}
