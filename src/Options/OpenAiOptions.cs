/*
 * Settings bound from the OpenAI configuration section: the API key and the model name.
 */
namespace Tiny.AI.Options;

public sealed class OpenAiOptions
{
    public string ApiKey { get; init; } = string.Empty;
    public string Model { get; init; } = "gpt-4o-mini";
}
