/*
 * Settings bound from the OpenAI configuration section: the API key, the model name and the chat
 * completions endpoint, which defaults to OpenAI's own.
 */
namespace Tiny.AI.Options;

public sealed class OpenAiOptions
{
    public string ApiKey { get; init; } = string.Empty;
    public string Model { get; init; } = "gpt-4o-mini";
    public string Endpoint { get; init; } = "https://api.openai.com/v1/chat/completions";
}
