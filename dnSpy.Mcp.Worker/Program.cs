using System;
using System.Collections.Generic;
using System.Text.Json;
using dnlib.DotNet;

namespace dnSpy.Mcp.Worker;

internal static class Program {
    private static readonly AssemblyCache cache = new();
    private static readonly Decompiler decompiler = new();
    private static readonly Navigator navigator = new();

    private static int Main() {
        string? line;
        while ((line = Console.In.ReadLine()) != null) {
            if (line.Length == 0) continue;
            // id is set only after the line parses. If the JSON is invalid or lacks a numeric id,
            // the error response carries id 0.
            long id = 0;
            try {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                id = root.GetProperty("id").GetInt64();
                var cmd = root.GetProperty("cmd").GetString() ?? "";
                var args = root.GetProperty("args");
                var data = Dispatch(cmd, args);
                Respond(id, true, data, null);
            } catch (Exception ex) {
                // Any exception, including a missing property or an unknown command, becomes an
                // ok:false response, and the loop goes on to the next line.
                Respond(id, false, null, ex.Message);
            }
        }
        return 0;
    }

    private static object Dispatch(string cmd, JsonElement args) {
        // These local accessors read the required strings when called. A missing property throws
        // KeyNotFoundException, which is reported as an error response.
        string Asm() => args.GetProperty("assembly").GetString()!;
        string Type() => args.GetProperty("typeFullName").GetString()!;

        switch (cmd) {
            case "decompile_type": {
                var module = cache.Load(Asm());
                var type = cache.ResolveType(module, Type());
                return new { source = decompiler.DecompileType(type) };
            }
            case "decompile_method": {
                var module = cache.Load(Asm());
                var type = cache.ResolveType(module, Type());
                var method = cache.ResolveMethod(type, args.GetProperty("method").GetString()!);
                return new { source = decompiler.DecompileMethod(method) };
            }
            case "search_symbols": {
                var module = cache.Load(Asm());
                var query = args.GetProperty("query").GetString()!;
                // An absent kind defaults to "any". An explicit JSON null yields null, which
                // Search also treats as all kinds.
                var kind = args.TryGetProperty("kind", out var k) ? k.GetString() : "any";
                return navigator.Search(module, query, kind);
            }
            case "list_members": {
                var module = cache.Load(Asm());
                var type = cache.ResolveType(module, Type());
                return navigator.ListMembers(type);
            }
            case "get_il": {
                var module = cache.Load(Asm());
                var type = cache.ResolveType(module, Type());
                var method = cache.ResolveMethod(type, args.GetProperty("method").GetString()!);
                return new { il = navigator.GetIL(method) };
            }
            default:
                throw new InvalidOperationException("unknown cmd: " + cmd);
        }
    }

    private static void Respond(long id, bool ok, object? data, string? error) {
        var envelope = new Dictionary<string, object?> { ["id"] = id, ["ok"] = ok };
        // The envelope carries either data or error, never both, for example
        // {"id":7,"ok":false,"error":"type not found: X"}.
        if (ok) envelope["data"] = data;
        else envelope["error"] = error;
        Console.Out.WriteLine(JsonSerializer.Serialize(envelope));
        // Flushing after each line lets the reader on the pipe see the response at once instead of
        // waiting for the buffer to fill.
        Console.Out.Flush();
    }
}
