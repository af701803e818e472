// Stand-in for the remote servers that the campus scripts call, in one program: HTTPS on
// 127.0.0.1:443 for portal.example, learning-portal.example, campus-learning.example and
// api.openai.com (stubs/run points those names here and makes the certificate), and HTTP on
// 127.0.0.1:52000 for the AI tutor backend. Replies are computed from the request and data.json;
// keys and tokens are checked against appsettings.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

public static class Program
{
    public static JsonNode Data { get; private set; }

    public static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        var certificate = X509Certificate2.CreateFromPemFile(builder.Configuration["Cert"], builder.Configuration["Key"]);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Loopback, 52000);
        });
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        WebApplication app = builder.Build();
        IConfiguration settings = app.Configuration;
        Portal.Map(app, settings["PortalToken"]);
        Moodle.Map(app, settings["MoodleDatabase"]);
        OpenAI.Map(app, settings["OpenAIKey"], settings["AssistantId"]);
        Tutor.Map(app, settings["TutorKey"]);
        app.MapGet("/files/{name}", (string name) =>
        {
            string path = Path.Combine(AppContext.BaseDirectory, "files", Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/pdf") : Results.NotFound();
        });
        app.MapGet("/", () => Results.Content("<!DOCTYPE html><html><body><h1>Course files</h1>"
            + string.Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "files")).Select(f => $"<p><a href=\"/files/{Path.GetFileName(f)}\">{Path.GetFileName(f)}</a></p>"))
            + "</body></html>", "text/html"));
        app.Run();
    }

    public static bool HasBearer(HttpRequest request, string key) =>
        !string.IsNullOrEmpty(key) && request.Headers.Authorization.ToString() == "Bearer " + key;

    // The stand-in's answer to a question: the notes of the first learning object whose topic the
    // question names.
    public static JsonNode FindTopic(string question) =>
        Data["learningObjects"].AsArray().FirstOrDefault(o => (question ?? "").Contains((string)o["topic"], StringComparison.OrdinalIgnoreCase));

    public static string Answer(string question)
    {
        JsonNode topic = FindTopic(question);
        return topic != null ? (string)topic["summary"] : "I have no notes on that yet. " + AskAbout();
    }

    public static string AskAbout() => "Ask me about " + string.Join(", ", Data["learningObjects"].AsArray().Select(o => (string)o["topic"])) + ".";
}
