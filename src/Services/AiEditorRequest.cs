/*
 * Body posted by the editor plugin: the action name, the HTML and the target language.
 */
namespace Tiny.AI.Services;

public sealed class AiEditorRequest
{
    public string Action { get; set; } = string.Empty;
    public string Html { get; set; } = string.Empty;
    public string Language { get; set; } = "en";
}
