/*
 * Builds a single user prompt from fixed editing rules, a language line and one instruction chosen
 * by action, followed by a blank line and the raw HTML.
 */
namespace Tiny.AI.Services;

public static class PromptBuilder
{
    public static string Build(AiEditorRequest req)
    {
        var system = """
        You are editing XHTML for a CMS.
        Return valid HTML only.
        No markdown.
        Preserve links and formatting.
        """;

        var language = $"Use language: {req.Language}.";

        // Matching is exact and case sensitive, so "Rewrite" or an empty action gets the generic
        // instruction. For translate, both the language line and the instruction name
        // req.Language.
        var action = req.Action switch
        {
            "rewrite" => "Rewrite the content clearly.",
            "improve" => "Improve grammar and readability.",
            "summarize" => "Summarize while keeping HTML.",
            "expand" => "Expand with useful detail.",
            "translate" => $"Translate to {req.Language}.",
            _ => "Rewrite."
        };

        return $"{system}\n{language}\n{action}\n\n{req.Html}";
    }
}
