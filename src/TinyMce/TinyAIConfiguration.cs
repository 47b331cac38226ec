/*
 * Adds the tiny_ai button to the default TinyMCE toolbar and loads its plugin script from a fixed
 * client-resource path.
 */
using Microsoft.Extensions.Options;
using EPiServer.Cms.TinyMce.Core;

namespace Tiny.AI.TinyMce;

public class TinyAIConfiguration : IConfigureOptions<TinyMceConfiguration>
{
    public void Configure(TinyMceConfiguration options)
    {
        options
            .Default()
            .AppendToolbar(" | tiny_ai")
            .AddPlugin("tiny_ai")
            .AddExternalPlugin("tiny_ai", "/_tinyai/ClientResources/editor/ai-plugin.js");
    }
}
