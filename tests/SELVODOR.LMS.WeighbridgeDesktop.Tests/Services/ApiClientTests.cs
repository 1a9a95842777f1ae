/*
 * Runs the Refit-based API client against a one-shot loopback HTTP server to show how a failure
 * envelope becomes an exception. The test starts the call first. AnswerOnceAsync then accepts the
 * connection, reads the whole request and replies 200 with a body whose Meta.Status is false. The
 * client must raise LmsApiException carrying the server's code, message and correlation id. The
 * captured request text is checked for its method, path and serialized body.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using Refit;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Api;
using static SELVODOR.LMS.WeighbridgeDesktop.Tests.Services.Loopback;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;

public class ApiClientTests
{
    [Fact]
    public async Task A_failed_envelope_becomes_LmsApiException_with_the_server_code_and_message()
    {
        using var server = Listen(out var port);
        // The same serializer settings the app registers its Refit clients with.
        var settings = new RefitSettings
        {
            ContentSerializer = new SystemTextJsonContentSerializer(new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            })
        };
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        var api = new RefitWeighbridgeApiClient(RestService.For<IWeighbridgeRefitClient>(http, settings),
            NullLogger<RefitWeighbridgeApiClient>.Instance);

        // The call starts before the server answers. Awaiting it first would wait forever, since
        // nothing would send a response.
        var call = api.LoadEntryPassAsync(new WeighInLoadRequest { EntryPassCode = "EP-404" });
        // The reply is HTTP 200, so the failure can only be detected from the envelope's Status
        // flag.
        var request = await AnswerOnceAsync(server,
            """{"Meta":{"Status":false,"Code":422,"Message":"Entry pass not found","CorrelationId":"x","ExceptionMessage":""}}""");

        var ex = await Assert.ThrowsAsync<LmsApiException>(() => call);
        Assert.Equal((422, "Entry pass not found", "x"), (ex.Code, ex.Message, ex.CorrelationId));
        Assert.StartsWith("POST /api/weighbridge/weigh-in/load HTTP/1.1", request);
        Assert.Contains("\"EntryPassCode\":\"EP-404\"", request);
    }

    /// <summary>A one-request HTTP server: reads the request and its body, answers 200 with the JSON.</summary>
    private static async Task<string> AnswerOnceAsync(System.Net.Sockets.TcpListener server, string json)
    {
        // Reads until Complete reports the end of the request or the peer closes, then writes the
        // headers and body. Connection: close means the socket is not reused.
        using var client = await AcceptAsync(server);
        var stream = client.GetStream();
        var received = new StringBuilder();
        var buffer = new byte[4096];
        while (!Complete(received.ToString()))
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) break;
            received.Append(Encoding.UTF8.GetString(buffer, 0, read));
        }
        var body = Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(body);
        return received.ToString();

        // Refit streams a JSON body chunked: the request ends with the zero-length chunk.
        static bool Complete(string text)
        {
            // Without the blank line that ends the headers, the request is not complete yet.
            var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0) return false;
            if (text.Contains("Transfer-Encoding: chunked", StringComparison.OrdinalIgnoreCase))
                return text.EndsWith("\r\n0\r\n\r\n", StringComparison.Ordinal);
            var length = text.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
            // The length value is parsed from after the 15-character header name. The text after
            // the header block, which starts 4 characters past headerEnd, must reach that length.
            // With no length header there is nothing more to wait for.
            return length is null || text.Length - headerEnd - 4 >= int.Parse(length[15..]);
        }
    }
}
