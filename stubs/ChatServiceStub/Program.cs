// Stand-in for the OpenAI-style chat-completions service that DeepSeekMultiTurnClient posts to,
// which these machines cannot reach. It is no model: each reply is computed from the request,
// telling how many messages came and repeating the last one's content.
// Usage: dotnet run --project stubs/ChatServiceStub -- PORT  (listens on http://127.0.0.1:PORT/)
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"ChatServiceStub listening on http://127.0.0.1:{args[0]}/");

while (true)
{
    var context = listener.GetContext();
    var (status, body) = Answer(context.Request);
    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

static (int, object) Answer(HttpListenerRequest request)
{
    if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/compatible-mode/v1/chat/completions")
        return (404, Error("not found"));

    var auth = request.Headers["Authorization"] ?? "";
    if (!auth.StartsWith("Bearer ") || auth.Substring("Bearer ".Length).Trim().Length == 0)
        return (401, Error("missing API key"));

    string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    JArray messages;
    try { messages = JObject.Parse(text)["messages"] as JArray; }
    catch (JsonException) { messages = null; }
    if (messages == null || messages.Count == 0)
        return (400, Error("messages is required"));

    string content = $"收到{messages.Count}条消息：{messages.Last["content"]}";
    return (200, new { choices = new[] { new { message = new { role = "assistant", content } } } });
}

static object Error(string message) => new { error = new { message } };
