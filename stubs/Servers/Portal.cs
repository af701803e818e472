// Stand-in for the portal's custom API (/wp-json/custom-api/v1 on portal.example and
// learning-portal.example): sign-in, web tokens, and the FSILS learning-styles questionnaire.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public static class Portal
{
    private static readonly string[] Dimensions = { "act_ref", "sen_int", "vis_vrb", "seq_glo" };
    private static readonly string[][] Poles =
    {
        new[] { "Active", "Reflective" }, new[] { "Sensing", "Intuitive" }, new[] { "Visual", "Verbal" }, new[] { "Sequential", "Global" }
    };
    // Web tokens handed out, with their user ids; the Moodle stand-in accepts them.
    public static readonly ConcurrentDictionary<string, int> WebTokens = new ConcurrentDictionary<string, int>();
    private static readonly ConcurrentDictionary<string, bool> fsilsTaken = new ConcurrentDictionary<string, bool>();

    public static void Map(WebApplication app, string token)
    {
        foreach (JsonNode user in Program.Data["users"].AsArray().Where(u => (bool)u["fsilsTaken"]))
        {
            fsilsTaken[(string)user["email"]] = true;
        }
        RouteGroupBuilder api = app.MapGroup("/wp-json/custom-api/v1");
        api.AddEndpointFilter(async (context, next) => Program.HasBearer(context.HttpContext.Request, token)
            ? await next(context)
            : Results.Json(new { code = "rest_forbidden", message = "Sorry, you are not allowed to do that." }, statusCode: 403));

        api.MapPost("/login", (JsonObject body) =>
        {
            JsonNode user = Program.Data["users"].AsArray().FirstOrDefault(u => (string)u["username"] == (string)body["username"]);
            if (user == null || (string)user["password"] != (string)body["password"])
            {
                return Results.Json(new { code = "invalid_credentials", message = "Invalid username or password." }, statusCode: 401);
            }
            return Results.Json(new
            {
                user_id = (int)user["user_id"], firstname = (string)user["firstname"], lastname = (string)user["lastname"], email = (string)user["email"],
                username = (string)user["username"], isAdministrator = (string)user["isAdministrator"], isTestUser = (string)user["isTestUser"]
            });
        });

        api.MapPost("/webtoken", (JsonObject body) =>
        {
            int userId = (int?)body["userid"] ?? 0;
            if (!Program.Data["users"].AsArray().Any(u => (int)u["user_id"] == userId))
            {
                return Results.Json(new { code = "unknown_user", message = "No such user." }, statusCode: 404);
            }
            string webToken = Guid.NewGuid().ToString("N");
            WebTokens[webToken] = userId;
            return Results.Json(new { webtoken = webToken });
        });

        api.MapGet("/fsils", () => Results.Json(new { success = true, results = fsilsTaken.Keys.Select(email => new { Email = email }) }));

        api.MapGet("/generate_fsils", () => Results.Json(new
        {
            success = true,
            results = Program.Data["fsilsQuestions"].AsArray().Select(q => new { name = (string)q["name"], questiontext = (string)q["text"], answerA = (string)q["answerA"], answerB = (string)q["answerB"] })
        }));

        api.MapGet("/generate_asmt", (int? grade) => grade is >= 1 and <= 12
            ? Results.Json(new
            {
                success = true,
                results = Program.Data["gradeQuestions"].AsArray().Select(q => new { name = (string)q["name"], question_text = (string)q["text"], answerA = (string)q["answerA"], answerB = (string)q["answerB"] })
            })
            : Results.Json(new { success = false, message = "grade must be 1 to 12" }, statusCode: 400));

        // Each answer counts for one dimension in turn: a for its first pole, b for its second.
        api.MapPost("/process_fsils", (JsonObject body) =>
        {
            int userId = (int?)body["user_id"] ?? 0;
            JsonNode user = Program.Data["users"].AsArray().FirstOrDefault(u => (int)u["user_id"] == userId);
            string[] answers = body["answers"]?.AsArray().Select(a => (string)a).ToArray() ?? new string[0];
            if (user == null || answers.Length == 0 || answers.Any(a => a != "a" && a != "b"))
            {
                return Results.Json(new { success = false, message = "A known user_id and a or b answers are required." }, statusCode: 400);
            }
            var result = new JsonObject { ["user_id"] = userId };
            var modalities = new string[Dimensions.Length];
            for (int dimension = 0; dimension < Dimensions.Length; dimension++)
            {
                int score = answers.Where((answer, index) => index % Dimensions.Length == dimension).Sum(answer => answer == "a" ? 1 : -1);
                result[Dimensions[dimension]] = score;
                modalities[dimension] = score == 0 ? "Balanced " + Poles[dimension][0].ToLower() + "/" + Poles[dimension][1].ToLower() : Poles[dimension][score > 0 ? 0 : 1];
            }
            result["verbose_learning_modalities"] = string.Join(", ", modalities);
            fsilsTaken[(string)user["email"]] = true;
            return Results.Json(new JsonObject { ["success"] = true, ["results"] = new JsonArray(result) });
        });
    }
}
