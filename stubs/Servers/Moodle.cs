// Stand-in for Moodle's web service (/moodle4/webservice/rest/server.php on
// campus-learning.example): the quiz functions the scripts call, with true/false questions
// rendered as Moodle renders them and attempts kept in MariaDB's moodle.mdl45_quiz_attempts.
using System;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MySqlConnector;

public static class Moodle
{
    public static void Map(WebApplication app, string database)
    {
        app.MapGet("/moodle4/webservice/rest/server.php", async (HttpRequest request) =>
        {
            IQueryCollection query = request.Query;
            if (!Portal.WebTokens.TryGetValue(query["wstoken"].ToString(), out int userId))
            {
                return Error("moodle_exception", "invalidtoken", "Invalid token - token not found");
            }
            await using var db = new MySqlConnection(database);
            await db.OpenAsync();
            switch (query["wsfunction"].ToString())
            {
                case "mod_quiz_get_quizzes_by_courses":
                    int[] courseIds = query.Where(p => p.Key.StartsWith("courseids[")).Select(p => int.Parse(p.Value)).ToArray();
                    return Results.Json(new
                    {
                        quizzes = Program.Data["courses"].AsArray().Where(c => courseIds.Contains((int)c["id"]))
                            .SelectMany(c => c["quizzes"].AsArray().Select(q => new { id = (int)q["id"], course = (int)c["id"], name = (string)q["name"], grade = 10 })),
                        warnings = new object[0]
                    });
                case "mod_quiz_start_attempt":
                    int quizId = int.Parse(query["quizid"]);
                    if (Quiz(quizId) == null) return Error("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table quiz.");
                    if (await Scalar(db, "SELECT id FROM mdl45_quiz_attempts WHERE quiz = @quiz AND userid = @user AND state = 'inprogress'", ("@quiz", quizId), ("@user", userId)) != null)
                    {
                        return Error("moodle_quiz_exception", "attemptstillinprogress", "Cannot start a new attempt, there is an attempt still in progress.");
                    }
                    object id = await Scalar(db, "INSERT INTO mdl45_quiz_attempts (quiz, userid, attempt, uniqueid, state, timestart) "
                        + "SELECT @quiz, @user, (SELECT COUNT(*) FROM mdl45_quiz_attempts WHERE quiz = @quiz AND userid = @user) + 1, "
                        + "COALESCE(MAX(uniqueid), 100) + 1, 'inprogress', UNIX_TIMESTAMP() FROM mdl45_quiz_attempts; SELECT LAST_INSERT_ID();",
                        ("@quiz", quizId), ("@user", userId));
                    return Results.Json(new { attempt = await Attempt(db, Convert.ToInt32(id)), warnings = new object[0] });
            }
            int.TryParse(query["attemptid"], out int attemptId);
            JsonObject attempt = await Attempt(db, attemptId);
            if (attempt == null || (int)attempt["userid"] != userId)
            {
                return Error("moodle_quiz_exception", "notyourattempt", "This is not your attempt.");
            }
            JsonArray questions = Quiz((int)attempt["quiz"])["questions"].AsArray();
            switch (query["wsfunction"].ToString())
            {
                case "mod_quiz_get_attempt_data":
                    if ((string)attempt["state"] != "inprogress") return Error("moodle_quiz_exception", "attemptalreadyclosed", "This attempt has already been finished.");
                    return Results.Json(new
                    {
                        attempt, messages = new object[0], nextpage = -1, warnings = new object[0],
                        questions = questions.Select((q, index) => new
                        {
                            slot = index + 1, type = "truefalse", page = 0, sequencecheck = 1, status = "Not yet answered",
                            html = TrueFalseHtml((int)attempt["uniqueid"], index + 1, (string)q["text"])
                        })
                    });
                case "mod_quiz_process_attempt":
                    if ((string)attempt["state"] != "inprogress") return Error("moodle_quiz_exception", "attemptalreadyclosed", "This attempt has already been finished.");
                    if (query["finishattempt"] != "1") return Results.Json(new { state = "inprogress", warnings = new object[0] });
                    int correct = 0;
                    for (int slot = 1; slot <= questions.Count; slot++)
                    {
                        string name = query.FirstOrDefault(p => p.Key.EndsWith("[name]") && p.Value == $"q{attempt["uniqueid"]}:{slot}_answer").Key;
                        string value = name == null ? null : query[name.Replace("[name]", "[value]")].ToString();
                        if (value == ((bool)questions[slot - 1]["answer"] ? "1" : "0")) correct++;
                    }
                    await Scalar(db, "UPDATE mdl45_quiz_attempts SET state = 'finished', sumgrades = @sum, timefinish = UNIX_TIMESTAMP() WHERE id = @id",
                        ("@sum", correct), ("@id", (int)attempt["id"]));
                    return Results.Json(new { state = "finished", warnings = new object[0] });
                case "mod_quiz_get_attempt_review":
                    if ((string)attempt["state"] != "finished") return Error("moodle_quiz_exception", "noreviewattempt", "You are not allowed to review this attempt.");
                    double grade = (double)attempt["sumgrades"] / questions.Count * 10;
                    return Results.Json(new { grade = grade.ToString("0.00"), attempt, additionaldata = new object[0], questions = new object[0], warnings = new object[0] });
                default:
                    return Error("dml_missing_record_exception", "invalidrecord", "Can't find data record in database table external_functions.");
            }
        });
    }

    private static IResult Error(string exception, string errorcode, string message) => Results.Json(new { exception, errorcode, message });

    private static JsonNode Quiz(int quizId) =>
        Program.Data["courses"].AsArray().SelectMany(c => c["quizzes"].AsArray()).FirstOrDefault(q => (int)q["id"] == quizId);

    private static async Task<object> Scalar(MySqlConnection db, string sql, params (string, object)[] parameters)
    {
        await using var command = new MySqlCommand(sql, db);
        foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteScalarAsync();
    }

    private static async Task<JsonObject> Attempt(MySqlConnection db, int id)
    {
        await using var command = new MySqlCommand("SELECT id, quiz, userid, attempt, uniqueid, state, sumgrades FROM mdl45_quiz_attempts WHERE id = @id", db);
        command.Parameters.AddWithValue("@id", id);
        await using MySqlDataReader reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new JsonObject
        {
            ["id"] = reader.GetInt32(0), ["quiz"] = reader.GetInt32(1), ["userid"] = reader.GetInt32(2), ["attempt"] = reader.GetInt32(3),
            ["uniqueid"] = reader.GetInt32(4), ["state"] = reader.GetString(5), ["sumgrades"] = reader.IsDBNull(6) ? null : reader.GetDouble(6)
        };
    }

    private static string TrueFalseHtml(int uniqueId, int slot, string text)
    {
        string name = $"q{uniqueId}:{slot}_answer";
        return $"<div id=\"question-{uniqueId}-{slot}\" class=\"que truefalse deferredfeedback notyetanswered\">"
            + $"<div class=\"info\"><h3 class=\"no\">Question <span class=\"qno\">{slot}</span></h3></div>"
            + "<div class=\"content\"><div class=\"formulation clearfix\">"
            + $"<input type=\"hidden\" name=\"q{uniqueId}:{slot}_:sequencecheck\" value=\"1\" />"
            + $"<div class=\"qtext\"><p>{WebUtility.HtmlEncode(text)}</p></div>"
            + "<fieldset class=\"ablock\"><legend class=\"prompt\">Select one:</legend><div class=\"answer\">"
            + $"<div class=\"r0\"><input type=\"radio\" name=\"{name}\" value=\"1\" id=\"{name}true\" /><label for=\"{name}true\">True</label></div>"
            + $"<div class=\"r1\"><input type=\"radio\" name=\"{name}\" value=\"0\" id=\"{name}false\" /><label for=\"{name}false\">False</label></div>"
            + "</div></fieldset></div></div></div>";
    }
}
