/*
 * End-to-end tests start the built worker as a child `dotnet` process, write JSON requests to its
 * stdin and parse each stdout line as one JSON reply. Every test goes through `Run`, so all
 * requests in one test go to a single worker process. `Request` and `Method` build the request
 * lines. `Data`, `Text` and `Names` check `ok` and pull fields from the reply data. `Token` reads
 * metadata tokens from the fixture type by reflection, so expected tokens come from the same
 * assembly the worker is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Fixture;
using Xunit;

namespace dnSpy.Mcp.Worker.Tests;

/// <summary>Runs the built worker as its users do: requests on stdin, one reply a line on stdout.</summary>
public class WorkerTests {
    /// <summary>
    /// The worker is given this path, so the tokens computed locally by reflection refer to the
    /// same metadata the worker reads.
    /// </summary>
    private static readonly string Asm = typeof(Sample).Assembly.Location;
    private const string SampleType = "Fixture.Sample";

    private static JsonElement[] Run(params string[] lines) {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dnSpy.Mcp.Worker.dll"));
        using var worker = Process.Start(start)!;
        // The process runs in lockstep: one line is written, then exactly one reply line is read.
        // ToArray forces this lazy Select before stdin is closed below; without it nothing would
        // be sent until after the close.
        var replies = lines.Select(line => {
            worker.StandardInput.WriteLine(line);
            // Without the flush the line may stay buffered, and ReadLine would block waiting for a
            // reply that never comes.
            worker.StandardInput.Flush();
            return JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement;
        }).ToArray();
        // Closing stdin gives the worker end of input before WaitForExit waits for the process.
        worker.StandardInput.Close();
        worker.WaitForExit();
        return replies;
    }

    /// <summary>
    /// Serializes to a line like {"id":1,"cmd":"get_il","args":{...}}; the anonymous member names
    /// become the JSON keys.
    /// </summary>
    private static string Request(string cmd, object args, int id = 1) => JsonSerializer.Serialize(new { id, cmd, args });

    private static JsonElement Data(JsonElement reply) {
        // The whole reply is the failure message, so a failed command shows its error text in the
        // test output.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    private static string Text(JsonElement reply, string name) => Data(reply).GetProperty(name).GetString()!;

    private static string[] Names(JsonElement reply, string list) =>
        Data(reply).GetProperty(list).EnumerateArray().Select(m => m.GetProperty("name").GetString()!).ToArray();

    /// <summary>
    /// Formats the reflection token as "0x" plus eight lowercase hex digits, e.g. 0x06000002, which
    /// is the form the worker accepts and lists.
    /// </summary>
    private static string Token(string method, params Type[] parameters) =>
        "0x" + typeof(Sample).GetMethod(method, parameters)!.MetadataToken.ToString("x8");

    /// <summary>
    /// `method` holds either a plain name or a token string from `Token`; the tests send both.
    /// </summary>
    private static string Method(string cmd, string method) => Request(cmd, new { assembly = Asm, typeFullName = SampleType, method });

    [Fact]
    public void DecompileTypeGivesTheTypeSource() {
        var source = Text(Run(Request("decompile_type", new { assembly = Asm, typeFullName = SampleType }))[0], "source");
        Assert.Contains("abstract class Sample", source);
        Assert.Contains("return a + b * 3;", source);
        Assert.Contains("public abstract void NoBody();", source);
    }

    [Fact]
    public void DecompileMethodPicksByNameOrByToken() {
        // `Add` has one overload, so lookup by name and lookup by its token must give identical
        // source.
        var replies = Run(Method("decompile_method", "Add"), Method("decompile_method", Token("Add", typeof(int), typeof(int))));
        Assert.Contains("return a + b * 3;", Text(replies[0], "source"));
        Assert.DoesNotContain("Twice", Text(replies[0], "source"));
        Assert.Equal(Text(replies[0], "source"), Text(replies[1], "source"));
    }

    [Fact]
    public void AnOverloadedNameListsItsTokensAndOneOfThemIsAccepted() {
        // `Twice` has an int and a long overload, so the name alone is refused with both tokens
        // listed, while the long token selects one.
        var replies = Run(Method("decompile_method", "Twice"), Method("decompile_method", Token("Twice", typeof(long))));
        Assert.False(replies[0].GetProperty("ok").GetBoolean());
        var error = replies[0].GetProperty("error").GetString()!;
        Assert.Contains(Token("Twice", typeof(int)), error);
        Assert.Contains(Token("Twice", typeof(long)), error);
        Assert.Contains("long Twice(long x)", Text(replies[1], "source"));
    }

    [Fact]
    public void SearchMatchesByRegexOrSubstringAndFiltersByKind() {
        var replies = Run(
            Request("search_symbols", new { assembly = Asm, query = "^twice$" }),
            Request("search_symbols", new { assembly = Asm, query = "INT32[]>.compare" }),
            Request("search_symbols", new { assembly = Asm, query = "^(count|Sample)$", kind = "field" }),
            Request("search_symbols", new { assembly = Asm, query = "^(count|Sample)$", kind = "type" }));
        // "twice" matches "Twice" on both overloads, which shows that matching ignores case.
        Assert.Equal(new[] { "Twice", "Twice" }, Names(replies[0], "matches"));
        // This query is found as a case-insensitive substring of the explicit interface member's
        // name.
        Assert.Equal(new[] { "System.IComparable<System.Int32[]>.CompareTo" }, Names(replies[1], "matches"));
        Assert.Equal(new[] { "count" }, Names(replies[2], "matches"));
        Assert.Equal(new[] { "Sample" }, Names(replies[3], "matches"));
    }

    [Fact]
    public void ListMembersGivesMethodsThenFieldsThenProperties() {
        var reply = Run(Request("list_members", new { assembly = Asm, typeFullName = SampleType }))[0];
        var kinds = Data(reply).GetProperty("members").EnumerateArray().Select(m => m.GetProperty("kind").GetString()!).ToArray();
        // OrderBy is stable, so the sequence equals itself only if the kinds already come grouped
        // as method, then field, then property.
        Assert.Equal(kinds.OrderBy(k => Array.IndexOf(new[] { "method", "field", "property" }, k)), kinds);
        // Distinct keeps first-seen order, so all three kinds must be present.
        Assert.Equal(new[] { "method", "field", "property" }, kinds.Distinct());
        Assert.Contains("Add", Names(reply, "members"));
        Assert.Contains("Label", Names(reply, "members"));
    }

    [Fact]
    public void GetIlListsInstructionsOrMarksAMethodWithoutBody() {
        var replies = Run(Method("get_il", "Add"), Method("get_il", "NoBody"));
        Assert.Contains(": mul", Text(replies[0], "il"));
        Assert.Contains(": add", Text(replies[0], "il"));
        // A method without a body gives exactly "; no body" and no instructions.
        Assert.Equal("; no body", Text(replies[1], "il"));
    }

    [Fact]
    public void BadRequestsGetAnErrorAndTheWorkerGoesOn() {
        var replies = Run(
            "not json",
            Request("nope", new { }, 2),
            Request("list_members", new { assembly = Asm }, 3),
            Request("list_members", new { assembly = "missing.dll", typeFullName = SampleType }, 4),
            Request("list_members", new { assembly = Asm, typeFullName = "Fixture.Missing" }, 5),
            Request("get_il", new { assembly = Asm, typeFullName = SampleType, method = "Missing" }, 6),
            Request("list_members", new { assembly = Asm, typeFullName = SampleType }, 7));
        // Every line gets exactly one reply, in order. The unparsable line is answered with id 0,
        // and the final success shows the worker kept running after the errors.
        Assert.Equal(new long[] { 0, 2, 3, 4, 5, 6, 7 }, replies.Select(r => r.GetProperty("id").GetInt64()));
        Assert.Equal(new[] { false, false, false, false, false, false, true }, replies.Select(r => r.GetProperty("ok").GetBoolean()));
        Assert.Contains("unknown cmd: nope", replies[1].GetProperty("error").GetString());
        Assert.Contains("assembly not found", replies[3].GetProperty("error").GetString());
        Assert.Contains("type not found: Fixture.Missing", replies[4].GetProperty("error").GetString());
        Assert.Contains("method not found: Missing", replies[5].GetProperty("error").GetString());
    }
}
