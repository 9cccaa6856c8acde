/*
 * Answers structural queries over a loaded module: name search across types, methods and fields, a
 * member listing for one type, and an IL text dump for one method. Results are anonymous objects
 * shaped for JSON serialization. Tokens are formatted as "0x" plus eight lowercase hex digits, so
 * they can be passed back to method lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace dnSpy.Mcp.Worker;

/// <summary>dnlib-backed structure/search/IL queries.</summary>
internal sealed class Navigator {
    /// <summary>
    /// Without a regex this is a case-insensitive substring test. With one, the pattern decides,
    /// and it was built with IgnoreCase.
    /// </summary>
    private static bool Matches(string name, Regex? re, string q) {
        if (re == null) return name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        return re.IsMatch(name);
    }

    /// <summary>Search types/methods/fields by name (regex when valid, else case-insensitive contains).</summary>
    public object Search(ModuleDefMD module, string query, string? kind) {
        Regex? re = null;
        // A query that fails to parse as a pattern, such as "Foo(", leaves re null. A valid
        // pattern is used as a regex, so "a.b" also matches "aXb".
        try { re = new Regex(query, RegexOptions.IgnoreCase); }
        catch { /* not a valid regex: fall back to substring matching */ }

        var matches = new List<object>();
        // A null kind or "any" selects all three categories. Any other value outside "type",
        // "method" and "field" selects none, giving an empty list.
        bool want(string k) => kind == null || kind == "any" || kind == k;

        // GetTypes includes nested types, so their members are searched too. For methods and
        // fields, fullName joins the type's full name and the member name with "::".
        foreach (var type in module.GetTypes()) {
            // Types are matched on their simple Name rather than FullName, so a query containing a
            // namespace does not match the type entry.
            if (want("type") && Matches(type.Name, re, query))
                matches.Add(new { name = type.Name.String, fullName = type.FullName, type = "type", token = "0x" + type.MDToken.Raw.ToString("x8") });
            if (want("method"))
                foreach (var m in type.Methods.Where(m => Matches(m.Name, re, query)))
                    matches.Add(new { name = m.Name.String, fullName = type.FullName + "::" + m.Name, type = "method", token = "0x" + m.MDToken.Raw.ToString("x8") });
            if (want("field"))
                foreach (var f in type.Fields.Where(f => Matches(f.Name, re, query)))
                    matches.Add(new { name = f.Name.String, fullName = type.FullName + "::" + f.Name, type = "field", token = "0x" + f.MDToken.Raw.ToString("x8") });
        }
        return new { matches };
    }

    /// <summary>
    /// Lists methods, then fields, then properties. Property accessors also appear among the
    /// methods because they are entries in type.Methods.
    /// </summary>
    public object ListMembers(TypeDef type) =>
        new {
            members =
                type.Methods.Select(m => new { kind = "method", name = m.Name.String, signature = m.FullName, token = "0x" + m.MDToken.Raw.ToString("x8") })
                    .Concat(type.Fields.Select(f => new { kind = "field", name = f.Name.String, signature = f.FullName, token = "0x" + f.MDToken.Raw.ToString("x8") }))
                    .Concat(type.Properties.Select(p => new { kind = "property", name = p.Name.String, signature = p.FullName, token = "0x" + p.MDToken.Raw.ToString("x8") }))
                    .ToList()
        };

    public string GetIL(MethodDef method) {
        // Abstract and extern methods have no body, so they get a placeholder line starting with
        // ";" instead of an exception.
        if (!method.HasBody) return "; no body";
        var sb = new StringBuilder();
        // Writes one instruction per line in dnlib's text form, for example "IL_0000: ldarg.0".
        foreach (Instruction inst in method.Body.Instructions)
            sb.AppendLine(inst.ToString());
        return sb.ToString();
    }
}
