// Stand-in for the decompiler contracts, which no registry serves: only the members the worker
// and the stand-in engine use.
using System;
using System.Collections.Generic;
using System.Text;
using dnlib.DotNet;

namespace dnSpy.Contracts.Decompiler;

public static class DecompilerConstants {
    public static readonly Guid LANGUAGE_CSHARP = new("80a2b77a-0e9c-4eba-9dd7-65e136b766bd");
}

/// <summary>Where a decompiler writes its text.</summary>
public interface IDecompilerOutput {
    void Write(string text);
}

/// <summary>Collects the written text; <see cref="ToString"/> returns it.</summary>
public sealed class StringBuilderDecompilerOutput : IDecompilerOutput {
    private readonly StringBuilder sb = new();
    public void Write(string text) => sb.Append(text);
    public override string ToString() => sb.ToString();
}

public sealed class DecompilationContext {
}

public interface IDecompiler {
    /// <summary>The language, such as <see cref="DecompilerConstants.LANGUAGE_CSHARP"/>.</summary>
    Guid GenericGuid { get; }
    void Decompile(TypeDef type, IDecompilerOutput output, DecompilationContext ctx);
    void Decompile(MethodDef method, IDecompilerOutput output, DecompilationContext ctx);
}

/// <summary>Found by type in an engine assembly and created with its parameterless constructor.</summary>
public interface IDecompilerProvider {
    IEnumerable<IDecompiler> Create();
}
