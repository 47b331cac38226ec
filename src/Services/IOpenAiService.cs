/*
 * Contract for sending one prompt and getting an AiResponse back.
 */
namespace Tiny.AI.Services;

public interface IOpenAiService
{
    Task<AiResponse> GenerateAsync(string prompt);
}
