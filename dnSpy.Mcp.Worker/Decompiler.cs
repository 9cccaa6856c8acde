/*
 * Turns dnlib type and method definitions into C# source text. The ILSpy-based engine is found by
 * reflection the first time either public method runs and is reused afterwards. Each call writes
 * into a fresh string output and returns its whole text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using dnlib.DotNet;
using dnSpy.Contracts.Decompiler;

namespace dnSpy.Mcp.Worker;

/// <summary>
/// Decompiles dnlib definitions with the ILSpy C# engine, loaded on first use.
/// </summary>
internal sealed class Decompiler {
    private IDecompiler? csharp;

    /// <summary>
    /// The first access loads the engine and stores it in the field; later accesses return the
    /// stored instance.
    /// </summary>
    private IDecompiler CSharp => csharp ??= LoadCSharp();

    private static IDecompiler LoadCSharp() {
        var core = Assembly.Load("dnSpy.Decompiler.ILSpy.Core");
        return core.GetTypes()
            .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IDecompilerProvider).IsAssignableFrom(t))
            .Select(t => (IDecompilerProvider)Activator.CreateInstance(t)!)
            .SelectMany(p => p.Create())
            .First(d => d.GenericGuid == DecompilerConstants.LANGUAGE_CSHARP);
    }

    public string DecompileType(TypeDef type) {
        var output = new StringBuilderDecompilerOutput();
        CSharp.Decompile(type, output, new DecompilationContext());
        return output.ToString();
    }

    public string DecompileMethod(MethodDef method) {
        var output = new StringBuilderDecompilerOutput();
        CSharp.Decompile(method, output, new DecompilationContext());
        return output.ToString();
    }
}
