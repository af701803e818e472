// Stand-in for OpenAI's API (https://api.openai.com/v1): the responses endpoint, and the
// assistants flow of threads, messages and runs. A run goes queued, in_progress, completed over
// the polls and then adds the assistant's reply; a run with an unknown assistant id fails.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class OpenAI
{
    private static readonly string[] RunStates = { "queued", "in_progress", "completed" };
    private static readonly ConcurrentDictionary<string, List<JsonObject>> threads = new ConcurrentDictionary<string, List<JsonObject>>();
    private static readonly ConcurrentDictionary<string, JsonObject> runs = new ConcurrentDictionary<string, JsonObject>();

    public static void Map(WebApplication app, string key, string assistantId)
    {
        RouteGroupBuilder api = app.MapGroup("/v1");
        api.AddEndpointFilter(async (context, next) => Program.HasBearer(context.HttpContext.Request, key)
            ? await next(context)
            : Results.Json(new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } }, statusCode: 401));

        // Only a plain string input is read: the cast to string throws for an array of input
        // items, which the OpenAI responses endpoint also accepts. The reply is built from the
        // question alone, with no instructions or history.
        api.MapPost("/responses", (JsonObject body) => Results.Json(new
        {
            id = NewId("resp"), @object = "response", model = (string)body["model"],
            output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = Program.Answer((string)body["input"]) } } } }
        }));

        api.MapPost("/threads", () =>
        {
            string id = NewId("thread");
            threads[id] = new List<JsonObject>();
            return Results.Json(new { id, @object = "thread" });
        });

        api.MapPost("/threads/{threadId}/messages", (string threadId, JsonObject body) =>
            threads.TryGetValue(threadId, out List<JsonObject> messages) ? Results.Json(AddMessage(messages, "user", (string)body["content"])) : NoThread());

        api.MapGet("/threads/{threadId}/messages", (string threadId) =>
            threads.TryGetValue(threadId, out List<JsonObject> messages)
                ? Results.Json(new { @object = "list", data = messages.AsEnumerable().Reverse() })
                : NoThread());

        api.MapPost("/threads/{threadId}/runs", (string threadId, JsonObject body) =>
        {
            if (!threads.ContainsKey(threadId)) return NoThread();
            var run = new JsonObject { ["id"] = NewId("run"), ["object"] = "thread.run", ["thread_id"] = threadId, ["assistant_id"] = (string)body["assistant_id"], ["status"] = "queued" };
            runs[(string)run["id"]] = run;
            return Results.Json(run);
        });

        // Each poll moves the run one state on; the reply is added as it completes.
        api.MapGet("/threads/{threadId}/runs/{runId}", (string threadId, string runId) =>
        {
            if (!runs.TryGetValue(runId, out JsonObject run) || (string)run["thread_id"] != threadId) return NoThread();
            lock (run)
            {
                string status = (string)run["status"];
                if ((string)run["assistant_id"] != assistantId)
                {
                    run["status"] = "failed";
                }
                else if (status != "completed")
                {
                    // Here the status moves only when the run is fetched, one step per request, so
                    // a run that nobody polls stays queued. On the OpenAI API a run goes on
                    // through its states between polls, on its own.
                    run["status"] = RunStates[Array.IndexOf(RunStates, status) + 1];
                    if ((string)run["status"] == "completed") Reply(threads[threadId]);
                }
                return Results.Json(run);
            }
        });
    }

    // Answers the user's last message, or greets when the thread has none since the last reply.
    private static void Reply(List<JsonObject> messages)
    {
        JsonObject last = messages.LastOrDefault();
        string reply = last == null || (string)last["role"] == "assistant"
            ? "Hello! I'm here to help with your courses. " + Program.AskAbout()
            : Program.Answer((string)last["content"][0]["text"]["value"]);
        AddMessage(messages, "assistant", reply);
    }

    private static JsonObject AddMessage(List<JsonObject> messages, string role, string text)
    {
        var message = new JsonObject
        {
            ["id"] = NewId("msg"), ["object"] = "thread.message", ["role"] = role,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = new JsonObject { ["value"] = text, ["annotations"] = new JsonArray() } })
        };
        lock (messages) messages.Add(message);
        return message;
    }

    private static IResult NoThread() => Results.Json(new { error = new { message = "No such thread or run.", type = "invalid_request_error" } }, statusCode: 404);

    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 24);
}
