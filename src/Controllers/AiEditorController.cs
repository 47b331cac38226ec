/*
 * Exposes POST api/editor/ai/action for the editor plugin. It checks the caller's role, rejects a
 * null body or blank HTML, builds the prompt and passes on the service's result. Failures keep the
 * service's status code, such as 503 while the breaker is open. Successes return the HTML with its
 * token count and cost.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Tiny.AI.Security;
using Tiny.AI.Services;

namespace Tiny.AI.Controllers;

[ApiController]
[Route("api/editor/ai")]
public class AiEditorController : ControllerBase
{
    private readonly IOpenAiService _ai;
    private readonly ILogger<AiEditorController> _logger;

    public AiEditorController(IOpenAiService ai, ILogger<AiEditorController> logger)
    {
        _ai = ai;
        _logger = logger;
    }

    // An empty body binds to null instead of an automatic 400, so the role check still comes first
    // and a missing body gets the same answer as blank HTML.
    [HttpPost("action")]
    public async Task<IActionResult> Action(
        [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] AiEditorRequest? req)
    {
        // 1. Authorization first
        if (!EditorAuthorizationService.CanUseAi(User))
            return StatusCode(403, "You are not allowed to use AI.");

        // 2. Basic validation second
        if (req == null || string.IsNullOrWhiteSpace(req.Html))
            return BadRequest("Invalid AI request.");

        // 3. Build prompt
        var prompt = PromptBuilder.Build(req);

        // 4. Call OpenAI service (handles retries, circuit breaker, mapping)
        var result = await _ai.GenerateAsync(prompt);

        // 5. Handle failure
        if (!result.Success)
        {
            _logger.LogWarning("AI failure {Status} {Error}", result.StatusCode, result.Error);

            // The service's status is reused, so a provider 401 reaches the editor as 401 and
            // exhausted retries arrive as 503. The fallback text covers a null error.
            return StatusCode(
                result.StatusCode,
                result.Error ?? "AI processing failed.");
        }

        // 6. Return result to frontend plugin
        return Ok(new
        {
            html = result.Content,
            tokens = result.TotalTokens,
            cost = result.EstimatedCost
        });
    }
}
