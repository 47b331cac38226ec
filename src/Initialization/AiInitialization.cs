/*
 * Registers the assistant's services, and the tiny_ai button in the default TinyMCE settings, with
 * the CMS container after the shell UI module initializes.
 * Initialize and Uninitialize do nothing.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using EPiServer.Cms.TinyMce.Core;

using Tiny.AI.Options;
using Tiny.AI.Security;
using Tiny.AI.Services;
using Tiny.AI.TinyMce;

namespace Tiny.AI.Initialization;

[ModuleDependency(typeof(EPiServer.Shell.UI.InitializationModule))]
public class AiInitialization : IConfigurableModule
{
    public void ConfigureContainer(ServiceConfigurationContext context)
    {
        // Typed client: the factory supplies a managed HttpClient each time IOpenAiService is
        // resolved, so the constructor's header setup runs for each instance.
        context.Services.AddHttpClient<IOpenAiService, OpenAiService>();

        context.Services.AddSingleton<EditorAuthorizationService>();
        // One breaker serves the whole application, so failures from every editor add to the same
        // count.
        context.Services.AddSingleton<SimpleCircuitBreaker>();

        context.Services.AddOptions<OpenAiOptions>()
            .Configure<IConfiguration>((options, configuration) =>
            {
                // Keys under OpenAI, such as ApiKey and Model, bind onto matching properties.
                // Missing keys keep their defaults.
                configuration.GetSection("OpenAI").Bind(options);
            });

        context.Services.AddTransient<IConfigureOptions<TinyMceConfiguration>, TinyAIConfiguration>();
    }

    public void Initialize(InitializationEngine context)
    {
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
