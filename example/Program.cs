/*
 * Example host doing the CMS's part for the add-on: the stand-in initialization engine runs the
 * add-on's modules over the host's services, MVC serves its controller, and "/" is an editor page
 * started from the TinyMCE settings the host resolves. /login and /logout stand in for the CMS's
 * sign-in: /login?role=CmsEditors signs in a user with that one role, and nothing else of user
 * management is here.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Framework.Initialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Tiny.AI.Initialization;

var builder = WebApplication.CreateBuilder(args);

// The add-on's wwwroot is served under /_tinyai in every environment, not only in Development.
builder.WebHost.UseStaticWebAssets();

var engine = new InitializationEngine(typeof(AiInitialization).Assembly);
engine.ConfigureContainer(builder.Services);

builder.Services.AddControllers().AddApplicationPart(typeof(AiInitialization).Assembly);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

var app = builder.Build();

app.Lifetime.ApplicationStarted.Register(engine.Initialize);
app.Lifetime.ApplicationStopping.Register(engine.Uninitialize);

app.UseStaticFiles();
// TinyMCE 6 comes from the npm package installed at the repository root.
app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/tinymce",
    FileProvider = new PhysicalFileProvider(
        Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, "..", "node_modules", "tinymce")))
});
app.UseAuthentication();
app.MapControllers();

app.MapGet("/login", async (HttpContext http, string role) =>
{
    var identity = new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, $"{role} user"), new Claim(ClaimTypes.Role, role)],
        CookieAuthenticationDefaults.AuthenticationScheme);
    await http.SignInAsync(new ClaimsPrincipal(identity));
    return Results.Redirect("/");
});

app.MapGet("/logout", async (HttpContext http) =>
{
    await http.SignOutAsync();
    return Results.Redirect("/");
});

app.MapGet("/", (HttpContext http, IOptions<TinyMceConfiguration> tinyMce) =>
{
    var settings = tinyMce.Value.Default();
    var init = JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["selector"] = "#editor",
        ["toolbar"] = settings.Toolbar,
        ["plugins"] = string.Join(' ', settings.Plugins),
        ["external_plugins"] = settings.ExternalPlugins
    });
    var user = http.User.Identity?.IsAuthenticated == true
        ? WebUtility.HtmlEncode(http.User.Identity.Name)
        : "nobody";
    return Results.Content($$"""
        <!DOCTYPE html>
        <html>
        <head><title>Tiny.AI example</title><script src="/tinymce/tinymce.min.js"></script></head>
        <body>
        <p>Signed in: {{user}} | <a href="/login?role=CmsEditors">Sign in as an editor</a> | <a href="/logout">Sign out</a></p>
        <textarea id="editor"><p>Write something here, then press AI.</p></textarea>
        <script>tinymce.init({{init}});</script>
        </body>
        </html>
        """, "text/html");
});

app.Run();

public partial class Program { }
