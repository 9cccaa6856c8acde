/*
 * Loads .NET modules from disk through dnlib and keeps each one in memory, keyed by its absolute
 * path, so repeated requests for the same file reuse one ModuleDefMD. Callers then look up a type
 * by full name within a loaded module, and a method within that type by name or by hex metadata
 * token. Every failed lookup throws, and the message is meant to be shown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dnlib.DotNet;

namespace dnSpy.Mcp.Worker;

/// <summary>dnlib-backed assembly (.dll/.exe) loader with a path→module cache.</summary>
internal sealed class AssemblyCache {
    /// <summary>
    /// Keys are full paths, so "a.dll" and "./a.dll" share one entry. The default comparer is
    /// case-sensitive, and entries are never removed while the cache lives.
    /// </summary>
    private readonly Dictionary<string, ModuleDefMD> modules = new();

    public ModuleDefMD Load(string assemblyPath) {
        var key = Path.GetFullPath(assemblyPath);
        // A cache hit returns before the existence check, so a file deleted after its first load
        // is still served from memory.
        if (modules.TryGetValue(key, out var cached)) return cached;
        if (!File.Exists(key)) throw new FileNotFoundException("assembly not found: " + key);
        var module = ModuleDefMD.Load(key, ModuleDef.CreateModuleContext());
        modules[key] = module;
        return module;
    }

    /// <summary>Resolve a type by its full name (namespace.Outer/Inner for nested).</summary>
    public TypeDef ResolveType(ModuleDefMD module, string typeFullName) {
        var type = module.GetTypes().FirstOrDefault(x => x.FullName == typeFullName);
        if (type == null) throw new KeyNotFoundException("type not found: " + typeFullName);
        return type;
    }

    /// <summary>Resolve a method by name, or by hex metadata token ("0x06000001").</summary>
    public MethodDef ResolveMethod(TypeDef type, string method) {
        if (method.StartsWith("0x") || method.StartsWith("0X")) {
            // Base-16 conversion accepts the 0x prefix: "0x06000001" becomes 100663297. Non-hex
            // digits throw a FormatException, which is reported like any other lookup error.
            var token = Convert.ToUInt32(method, 16);
            var found = type.Methods.FirstOrDefault(m => m.MDToken.Raw == token);
            return found ?? throw new KeyNotFoundException("method token not found: " + method);
        }
        var matches = type.Methods.Where(m => m.Name == method).ToList();
        if (matches.Count == 0) throw new KeyNotFoundException("method not found: " + method);
        // Overloads share a name, so several matches are refused. The message lists each candidate
        // token, for example "0x06000002, 0x06000003", so the caller can retry with one of them.
        if (matches.Count > 1) {
            var tokens = string.Join(", ", matches.Select(m => "0x" + m.MDToken.Raw.ToString("x8")));
            throw new InvalidOperationException($"ambiguous method '{method}'; use a token: {tokens}");
        }
        return matches[0];
    }
}
