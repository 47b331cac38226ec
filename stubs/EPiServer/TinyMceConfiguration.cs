/*
 * Stand-in for the CMS's TinyMCE settings: Default() holds the editor settings every XHTML field
 * starts from, which add-ons extend through IConfigureOptions<TinyMceConfiguration> and a page reads
 * back to start the editor. Each change returns the settings, so calls chain.
 */
namespace EPiServer.Cms.TinyMce.Core;

public class TinyMceConfiguration
{
    private readonly TinyMceSettings _default = new();

    public TinyMceSettings Default() => _default;
}

public class TinyMceSettings
{
    public string Toolbar { get; private set; } = "undo redo | bold italic | bullist numlist | link | code";
    public List<string> Plugins { get; } = ["lists", "link", "code"];
    public Dictionary<string, string> ExternalPlugins { get; } = new();

    public TinyMceSettings AppendToolbar(string toolbar)
    {
        Toolbar += toolbar;
        return this;
    }

    public TinyMceSettings AddPlugin(string plugin)
    {
        Plugins.Add(plugin);
        return this;
    }

    public TinyMceSettings AddExternalPlugin(string plugin, string url)
    {
        ExternalPlugins[plugin] = url;
        return this;
    }
}
