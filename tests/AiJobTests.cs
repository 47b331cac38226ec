/*
 * One test per job of the add-on, each through the example host's start-up, plus the rules those
 * jobs rest on: prompts, provider errors, retries and the circuit breaker.
 */
using System.Net;
using System.Text.Json;
using EPiServer.Cms.TinyMce.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Tiny.AI.Services;

namespace Tiny.AI.Tests;

public class AiJobTests
{
    [Fact]
    public async Task AiAction_ReturnsTheModelsHtmlWithTokensAndCost()
    {
        // Two thousand total tokens must come back as a cost of 0.001, which pins the price used
        // for the cost.
        using var host = new AiHost(_ => AiHost.Completion("<p>Short</p>", 2000));
        var response = await AiHost.Post(await host.SignedIn("CmsEditors"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("<p>Short</p>", result.GetProperty("html").GetString());
        Assert.Equal(2000, result.GetProperty("tokens").GetInt32());
        Assert.Equal(0.001m, result.GetProperty("cost").GetDecimal());

        // Exactly one recorded call shows that a successful answer is not retried.
        var (request, body) = Assert.Single(host.Calls);
        Assert.Equal(AiHost.Endpoint, request.RequestUri!.ToString());
        Assert.Equal("Bearer test-key", request.Headers.Authorization!.ToString());
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal("test-model", sent.GetProperty("model").GetString());
        var message = Assert.Single(sent.GetProperty("messages").EnumerateArray());
        Assert.Equal("user", message.GetProperty("role").GetString());
        // The expected prompt is built without a Language, although the posted body sends "en", so
        // this holds only while both give the same prompt.
        Assert.Equal(
            PromptBuilder.Build(new AiEditorRequest { Action = "summarize", Html = "<p>Hello</p>" }),
            message.GetProperty("content").GetString());
    }

    /// <summary>
    /// An anonymous caller gets 403 with the message, not a sign-in redirect or 401.
    /// </summary>
    [Theory]
    [InlineData(null, HttpStatusCode.Forbidden)]
    [InlineData("WebEditors", HttpStatusCode.Forbidden)]
    [InlineData("Administrators", HttpStatusCode.OK)]
    public async Task Access_OnlyEditorsAndAdministratorsUseAi(string? role, HttpStatusCode expected)
    {
        using var host = new AiHost(_ => AiHost.Completion("ok", 1));
        var response = await AiHost.Post(await host.SignedIn(role));

        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.Forbidden)
            Assert.Equal("You are not allowed to use AI.", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// An empty body and whitespace-only html both fail validation before any call to the provider.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("""{"action":"summarize","html":" "}""")]
    public async Task Validation_AMissingBodyOrBlankHtmlIsRejectedWithoutACall(string body)
    {
        using var host = new AiHost(_ => AiHost.Completion("ok", 1));
        var client = await host.SignedIn("CmsEditors");
        var response = await client.PostAsync("/api/editor/ai/action", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Invalid AI request.", await response.Content.ReadAsStringAsync());
        Assert.Empty(host.Calls);
    }

    [Theory]
    [InlineData("rewrite", "Rewrite the content clearly.")]
    [InlineData("improve", "Improve grammar and readability.")]
    [InlineData("summarize", "Summarize while keeping HTML.")]
    [InlineData("expand", "Expand with useful detail.")]
    [InlineData("translate", "Translate to de.")]
    [InlineData("Summarize", "Rewrite.")]
    public void Prompts_EachActionGetsItsInstructionAndTheLanguageLine(string action, string instruction)
    {
        var prompt = PromptBuilder.Build(new AiEditorRequest { Action = action, Html = "<p>x</p>", Language = "de" });

        // The prompt ends with the language line, the instruction, a blank line and then the HTML
        // exactly as sent.
        Assert.EndsWith($"\nUse language: de.\n{instruction}\n\n<p>x</p>", prompt);
    }

    /// <summary>
    /// A JSON error message is passed on with the provider's status, a non-JSON error body becomes
    /// "AI error." with that status, and a 200 without choices becomes a 500.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":{"message":"Incorrect API key provided."}}""", 401, "Incorrect API key provided.")]
    [InlineData(400, "not json", 400, "AI error.")]
    [InlineData(200, """{"usage":{}}""", 500, "Unexpected AI processing error.")]
    public async Task ProviderErrors_KeepTheStatusAndMessage(int status, string body, int expectedStatus, string expectedText)
    {
        using var host = new AiHost(_ => AiHost.Reply((HttpStatusCode)status, body));
        var response = await AiHost.Post(await host.SignedIn("CmsEditors"));

        Assert.Equal(expectedStatus, (int)response.StatusCode);
        Assert.Equal(expectedText, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Retries_RateLimitIsTriedThreeTimesThenUnavailable()
    {
        // Every call returns 429, so three calls are made in total before the 503 is returned.
        using var host = new AiHost(_ => AiHost.Reply(HttpStatusCode.TooManyRequests, "{}"));
        var response = await AiHost.Post(await host.SignedIn("CmsEditors"));

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("AI service unavailable after retries.", await response.Content.ReadAsStringAsync());
        Assert.Equal(3, host.Calls.Count);
    }

    [Fact]
    public async Task CircuitBreaker_OpensOnTheFifthFailureAndASuccessResetsIt()
    {
        // Calls 1-4 fail, 5 succeeds, and from then on every call fails.
        using var host = new AiHost(call => call == 5 ? AiHost.Completion("ok", 1) : AiHost.Reply(HttpStatusCode.InternalServerError, "{}"));
        var client = await host.SignedIn("CmsEditors");

        // Nine posts give nine calls, so a 500 is not retried: calls 1-4 fail, call 5 resets the
        // count, and calls 6-9 bring it back to four.
        for (var i = 0; i < 9; i++)
            await AiHost.Post(client);
        // Four failures since the reset: the breaker is still closed.
        Assert.Equal(9, host.Calls.Count);

        // Call 10 is the fifth failure since the reset; it still returns the provider's 500 and
        // opens the breaker.
        Assert.Equal(HttpStatusCode.InternalServerError, (await AiHost.Post(client)).StatusCode);
        // The open breaker answers without a call, so the count stays at 10.
        var blocked = await AiHost.Post(client);

        Assert.Equal(HttpStatusCode.ServiceUnavailable, blocked.StatusCode);
        Assert.Equal("AI temporarily unavailable.", await blocked.Content.ReadAsStringAsync());
        Assert.Equal(10, host.Calls.Count);
    }

    [Fact]
    public void CircuitBreaker_OpensWhenFiveEditorsFailAtOnce()
    {
        // Round after round, two editors' requests set off together and record three and two
        // failures on a fresh breaker; none may be lost, so every round's breaker ends up open.
        var breakers = Enumerable.Range(0, 100000).Select(_ => new SimpleCircuitBreaker()).ToArray();
        // Both editors increment this once per round, so waiting for 2 × (round + 1) works as a
        // barrier, e.g. round 0 waits for 2 and round 1 for 4.
        var ready = 0;
        Action editor(int failures) => () =>
        {
            for (var round = 0; round < breakers.Length; round++)
            {
                Interlocked.Increment(ref ready);
                // A spin, so both set off at once; after a while it yields, so that one core gets
                // through too.
                for (var spins = 0; Volatile.Read(ref ready) < 2 * (round + 1); spins++)
                    if (spins > 10000)
                        Thread.Yield();
                for (var i = 0; i < failures; i++)
                    breakers[round].RecordFailure();
            }
        };
        // LongRunning gives each editor its own thread, so neither spin waits on a busy
        // thread-pool thread.
        Task.WaitAll(
            Task.Factory.StartNew(editor(3), TaskCreationOptions.LongRunning),
            Task.Factory.StartNew(editor(2), TaskCreationOptions.LongRunning));
        // Three plus two failures make five per breaker, so any breaker left closed means a
        // failure was lost to the race.
        Assert.Equal(0, breakers.Count(breaker => !breaker.IsOpen));
    }

    [Fact]
    public async Task EditorButton_IsInTheDefaultSettingsAndItsScriptIsServed()
    {
        using var host = new AiHost(_ => AiHost.Completion("ok", 1));
        var settings = host.Services.GetRequiredService<IOptions<TinyMceConfiguration>>().Value.Default();

        // The add-on's options must have appended its button to the default toolbar and added the
        // plugin.
        Assert.EndsWith("| tiny_ai", settings.Toolbar);
        Assert.Contains("tiny_ai", settings.Plugins);
        // The URL registered for tiny_ai must be served by the host, and the served script must
        // register the plugin under the same name.
        var script = await host.CreateClient().GetAsync(settings.ExternalPlugins["tiny_ai"]);
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        Assert.Contains("PluginManager.add('tiny_ai'", await script.Content.ReadAsStringAsync());
    }
}
