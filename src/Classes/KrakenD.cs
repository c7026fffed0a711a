using System.Text;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Orquesta.Classes
{
    /// <summary>
    /// Requests to the API gateway, whose base address Program.cs sets from appsettings.json (KrakenD:Url),
    /// and to external URLs. The answer's body is returned as text.
    /// </summary>
    public static class KrakenD
    {
        private static readonly HttpClient _client = new HttpClient();

        public static string Url { get; set; } = "";

        public static HttpRequestMessage NewRequest(HttpMethod metodo, string path, string? body = null)
        {
            return NewRequestExternal(metodo, Url.TrimEnd('/') + "/" + path.TrimStart('/'), body);
        }

        public static HttpRequestMessage NewRequestExternal(HttpMethod metodo, string url, string? body = null)
        {
            var request = new HttpRequestMessage(metodo, url);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return request;
        }

        public static Task<string> Send(HttpRequestMessage request) => SendSync(request);

        /// <summary>
        /// timeout in milliseconds; 0 leaves the client's own.
        /// </summary>
        public static async Task<string> SendSync(HttpRequestMessage request, int timeout = 0)
        {
            using var cancelacion = new CancellationTokenSource();
            if (timeout > 0)
                cancelacion.CancelAfter(timeout);
            using var response = await _client.SendAsync(request, cancelacion.Token);
            return await response.Content.ReadAsStringAsync(cancelacion.Token);
        }

        /// <summary>
        /// Passes the caller's Authorization header on to the gateway.
        /// </summary>
        public static Task<string> SendKrakenD(ControllerBase controller, HttpRequestMessage request)
        {
            string? authorization = controller.Request.Headers.Authorization;
            if (!string.IsNullOrEmpty(authorization))
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
            return Send(request);
        }

        public class Header
        {
            public string primitiva { get; set; }
            public int idUsuario { get; set; }
            public string transactionId { get; set; }

            public Header(string primitiva, int idUsuario, string transactionid)
            {
                this.primitiva = primitiva;
                this.idUsuario = idUsuario;
                transactionId = transactionid;
            }
        }

        /// <summary>
        /// Body of an undo request: {"header": {...}, "body": {}}.
        /// </summary>
        public class RequestUndo
        {
            public Header header { get; set; }
            public object body { get; set; } = new object();

            public RequestUndo(Header header)
            {
                this.header = header;
            }

            public string ToJson() => JsonConvert.SerializeObject(this);
        }
    }
}
