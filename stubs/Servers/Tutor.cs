// Stand-in for the AI tutor backend (http://127.0.0.1:52000): prompt and tutor replies in
// conversations, a tutor-started assessment whose status turns ready on a later poll, and the
// pre-assessment, which is generated over the polls and then scores the answers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class Tutor
{
    private const string ReadySignal = "I've got your ready signal, so I'll start the assessment as soon as it's ready";
    // Per conversation: how often its assessment's status was asked, -1 before one was started.
    private static readonly ConcurrentDictionary<string, int> assessmentPolls = new ConcurrentDictionary<string, int>();
    private static int conversationCount;

    public static void Map(WebApplication app, string key)
    {
        RouteGroupBuilder api = app.MapGroup("");
        api.AddEndpointFilter(async (context, next) => context.HttpContext.Connection.LocalPort != 52000 ? Results.NotFound()
            : Program.HasBearer(context.HttpContext.Request, key) ? await next(context)
            : Results.Json(new { detail = "Invalid API key" }, statusCode: 401));

        api.MapPost("/prompt", (JsonObject body) => Reply(body, false));
        api.MapPost("/tutor", (JsonObject body) => Reply(body, true));

        api.MapPost("/assessment/post/status", (JsonObject body) =>
        {
            string conversationId = (string)body["conversation_id"] ?? "";
            if (assessmentPolls.GetValueOrDefault(conversationId, -1) < 0) return Results.Json(new { detail = "No assessment was started in this conversation." }, statusCode: 404);
            int polls = assessmentPolls.AddOrUpdate(conversationId, 1, (id, count) => count + 1);
            return Results.Json(new { conversation_id = conversationId, status = polls >= 2 ? "ready" : "generating" });
        });

        api.MapPost("/assessment/pre", (JsonObject body) =>
        {
            string conversationId = (string)body["conversation_id"];
            string prompt = (string)body["prompt"] ?? "";
            string status;
            string response;
            if (conversationId == null || !assessmentPolls.ContainsKey(conversationId))
            {
                conversationId = NewConversation(0);
                (status, response) = ("generating", "Your pre-assessment is being generated.");
            }
            else if (prompt == "")
            {
                bool ready = assessmentPolls.AddOrUpdate(conversationId, 1, (id, count) => count + 1) >= 2;
                (status, response) = ready ? ("ready", "Your pre-assessment is ready. Answer with the letters in order.\n" + Questions()) : ("generating", "Still generating your pre-assessment.");
            }
            else
            {
                string[] answers = Regex.Matches(prompt.ToLowerInvariant(), @"\b[a-c]\b").Select(m => m.Value).ToArray();
                JsonArray questions = Program.Data["assessmentQuestions"].AsArray();
                int correct = questions.Where((q, index) => index < answers.Length && answers[index] == (string)q["answer"]).Count();
                (status, response) = ("complete", $"You answered {correct} of {questions.Count} correctly.");
            }
            return Results.Json(new { response, conversation_id = conversationId, user_id = (string)body["user_id"], preassessment_status = new { status } });
        });
    }

    private static IResult Reply(JsonObject body, bool tutorMode)
    {
        string conversationId = (string)body["conversation_id"];
        if (conversationId == null || !assessmentPolls.ContainsKey(conversationId)) conversationId = NewConversation(-1);
        string prompt = (string)body["prompt"] ?? "";
        string response;
        if (tutorMode && prompt == "" && assessmentPolls[conversationId] >= 2)
        {
            response = "Your assessment is ready. Answer with the letters in order.\n" + Questions();
        }
        else if (tutorMode && Regex.IsMatch(prompt, @"\bready\b", RegexOptions.IgnoreCase))
        {
            assessmentPolls[conversationId] = 0;
            response = "Great. " + ReadySignal + ".";
        }
        else
        {
            response = Program.Answer(prompt);
            JsonNode topic = Program.FindTopic(prompt);
            if (tutorMode && topic != null) response += $"\n\n**{topic["title"]}**\nLink: {topic["url"]}";
        }
        return Results.Json(new { response, conversation_id = conversationId, user_id = (string)body["user_id"] });
    }

    private static string NewConversation(int polls)
    {
        string id = "conv-" + Interlocked.Increment(ref conversationCount);
        assessmentPolls[id] = polls;
        return id;
    }

    private static string Questions() => string.Join("\n", Program.Data["assessmentQuestions"].AsArray()
        .Select((q, index) => $"{index + 1}. {q["text"]} " + string.Join(" ", q["options"].AsArray().Select(o => (string)o))));
}
