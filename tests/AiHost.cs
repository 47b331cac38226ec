/*
 * The example host for one test, with its own circuit breaker: the OpenAI calls are answered by a
 * handler that takes the place of the typed client's primary handler and records what was sent.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Tiny.AI.Services;

namespace Tiny.AI.Tests;

/// <summary>
/// Each instance starts its own in-memory copy of the example host, and the outgoing OpenAI
/// requests never leave the process.
/// </summary>
public sealed class AiHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// The first test checks that the request URI equals this value exactly, so the service must
    /// post to the configured endpoint unchanged.
    /// </summary>
    public const string Endpoint = "http://openai.test/v1/chat/completions";

    private readonly Func<int, HttpResponseMessage> _answer;

    /// <summary>
    /// The handler appends one entry per outgoing request, in order, so Count right after the
    /// append is that call's number.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = new();

    // The answer is chosen by the number of the call, starting at 1.
    public AiHost(Func<int, HttpResponseMessage> answer) => _answer = answer;

    public static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body) };

    /// <summary>
    /// The content goes into the JSON string unescaped, so it must not contain quotes or
    /// backslashes; only total_tokens varies, e.g. Completion("ok", 1).
    /// </summary>
    public static HttpResponseMessage Completion(string content, int totalTokens) => Reply(
        HttpStatusCode.OK,
        $$$"""{"choices":[{"message":{"content":"{{{content}}}"}}],"usage":{"prompt_tokens":1,"completion_tokens":2,"total_tokens":{{{totalTokens}}}}}""");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("OpenAI:Endpoint", Endpoint);
        builder.UseSetting("OpenAI:ApiKey", "test-key");
        builder.UseSetting("OpenAI:Model", "test-model");
        // Test services are applied after the app's own registrations, so this replaces the
        // primary handler of the same typed client the add-on registers.
        builder.ConfigureTestServices(services => services
            .AddHttpClient<IOpenAiService, OpenAiService>()
            .ConfigurePrimaryHttpMessageHandler(() => new Answering(this)));
    }

    /// <summary>
    /// The factory's client keeps cookies, so the sign-in cookie set by /login goes with later
    /// requests; a null role leaves the client anonymous.
    /// </summary>
    public async Task<HttpClient> SignedIn(string? role)
    {
        var client = CreateClient();
        if (role != null)
            await client.GetAsync($"/login?role={role}");
        return client;
    }

    /// <summary>
    /// The action and html are placed into the JSON unescaped, so callers pass only plain values
    /// without quotes.
    /// </summary>
    public static Task<HttpResponseMessage> Post(HttpClient client, string action = "summarize", string html = "<p>Hello</p>") =>
        client.PostAsync("/api/editor/ai/action", new StringContent(
            $$"""{"action":"{{action}}","html":"{{html}}","language":"en"}""",
            System.Text.Encoding.UTF8,
            "application/json"));

    private sealed class Answering(AiHost host) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The body is read and recorded before the answer is chosen, so the number passed to
            // the answer includes this call.
            host.Calls.Add((request, await request.Content!.ReadAsStringAsync(token)));
            return host._answer(host.Calls.Count);
        }
    }
}
