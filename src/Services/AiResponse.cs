/*
 * Result of one model call: a success flag, an HTTP-style status, the text or an error, and token
 * usage with estimated cost.
 */
namespace Tiny.AI.Services;

public sealed class AiResponse
{
    public bool Success { get; init; }
    public int StatusCode { get; init; }
    public string? Content { get; init; }
    public string? Error { get; init; }

    public int PromptTokens { get; init; }
    public int CompletionTokens { get; init; }
    public int TotalTokens { get; init; }
    public decimal EstimatedCost { get; init; }
}
