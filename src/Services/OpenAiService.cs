/*
 * Sends one prompt to the chat completions endpoint and maps the reply into an AiResponse, using a
 * shared circuit breaker. GenerateAsync checks the breaker first, then posts up to three times. A
 * 429 or a network exception waits 2, 4 or 8 seconds and tries again, while any other error status
 * or exception ends the call at once. A success reads the first choice's text and the usage
 * counts, prices the tokens through CostCalculator and resets the breaker. Each failed outcome
 * records one breaker failure, except the 503 returned while the breaker is open. The endpoint's
 * address is the OpenAI:Endpoint setting.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Tiny.AI.Options;

namespace Tiny.AI.Services;

public sealed class OpenAiService : IOpenAiService
{
    private readonly HttpClient _http;
    private readonly OpenAiOptions _options;
    private readonly ILogger<OpenAiService> _logger;
    private readonly SimpleCircuitBreaker _breaker;

    public OpenAiService(
        HttpClient http,
        IOptions<OpenAiOptions> options,
        ILogger<OpenAiService> logger,
        SimpleCircuitBreaker breaker)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
        _breaker = breaker;

        // Every request sent through this client carries the configured key as a bearer token.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _options.ApiKey);
    }

    public async Task<AiResponse> GenerateAsync(string prompt)
    {
        // While the breaker is open, the endpoint is not called and no failure is recorded, so the
        // pause ends on its own timer.
        if (_breaker.IsOpen)
        {
            return new AiResponse
            {
                Success = false,
                StatusCode = 503,
                Error = "AI temporarily unavailable."
            };
        }

        // Serialized with default options, so the lower-case property names go out unchanged: the
        // model plus one user message holding the whole prompt.
        var body = new
        {
            model = _options.Model,
            messages = new[]
            {
                new { role = "user", content = prompt }
            }
        };

        int attempt = 1;

        // Attempts run from 1 to 3, and each retrying path advances attempt exactly once, so at
        // most three posts are made.
        while (attempt <= 3)
        {
            try
            {
                var response = await _http.PostAsync(
                    _options.Endpoint,
                    new StringContent(
                        JsonSerializer.Serialize(body),
                        Encoding.UTF8,
                        "application/json"));

                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Rate limiting is retried without recording a failure. Attempt 1 waits 2
                    // seconds, attempt 2 waits 4, and attempt 3 waits 8 before the loop exits. The
                    // continue skips the increment at the bottom, so attempt is not advanced
                    // twice.
                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
                        attempt++;
                        continue;
                    }

                    // Any other error status is final: one failure is recorded and the provider's
                    // message comes back with the original status code.
                    _breaker.RecordFailure();

                    return new AiResponse
                    {
                        Success = false,
                        StatusCode = (int)response.StatusCode,
                        Error = ExtractError(responseBody)
                    };
                }

                using var doc = JsonDocument.Parse(responseBody);

                // Only the first choice is used. A missing property throws KeyNotFoundException,
                // which lands in the general catch and becomes a 500.
                var content = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString();

                var usage = doc.RootElement.GetProperty("usage");

                var promptTokens = usage.GetProperty("prompt_tokens").GetInt32();
                var completionTokens = usage.GetProperty("completion_tokens").GetInt32();
                var totalTokens = usage.GetProperty("total_tokens").GetInt32();

                var cost = CostCalculator.Calculate(totalTokens);

                // A single success clears both the failure count and any block.
                _breaker.Reset();

                _logger.LogInformation(
                    "AI Success. Tokens: {Tokens}, Cost: {Cost}",
                    totalTokens,
                    cost);

                return new AiResponse
                {
                    Success = true,
                    StatusCode = 200,
                    Content = content ?? string.Empty,
                    PromptTokens = promptTokens,
                    CompletionTokens = completionTokens,
                    TotalTokens = totalTokens,
                    EstimatedCost = cost
                };
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "AI transient error attempt {Attempt}", attempt);
                // Network failures back off like rate limits and then fall through to the
                // increment below. They count against the breaker only once all three attempts are
                // spent.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)));
            }
            catch (Exception ex)
            {
                // Other exceptions, including HttpClient timeouts raised as TaskCanceledException,
                // are not retried.
                _logger.LogError(ex, "AI fatal error");
                _breaker.RecordFailure();

                return new AiResponse
                {
                    Success = false,
                    StatusCode = 500,
                    Error = "Unexpected AI processing error."
                };
            }

            attempt++;
        }

        // All three attempts failed by rate limit or network error, and this records one breaker
        // failure, not three.
        _breaker.RecordFailure();

        return new AiResponse
        {
            Success = false,
            StatusCode = 503,
            Error = "AI service unavailable after retries."
        };
    }

    /// <summary>
    /// Reads error.message from an error body. A non-JSON body, a missing property or a null
    /// message all give the generic text.
    /// </summary>
    private static string ExtractError(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement
                .GetProperty("error")
                .GetProperty("message")
                .GetString() ?? "AI error.";
        }
        catch
        {
            return "AI error.";
        }
    }
}
