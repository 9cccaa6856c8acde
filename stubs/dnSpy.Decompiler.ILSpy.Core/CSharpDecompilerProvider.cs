// Stand-in for the C# decompiler engine, which no registry serves: it decompiles by opening the
// definition's module file with ICSharpCode.Decompiler and decompiling the entity of the same token.
using System;
using System.Collections.Generic;
using System.Reflection.Metadata.Ecma335;
using dnlib.DotNet;
using dnSpy.Contracts.Decompiler;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;

namespace dnSpy.Decompiler.ILSpy.Core;

public sealed class CSharpDecompilerProvider : IDecompilerProvider {
    public IEnumerable<IDecompiler> Create() => new IDecompiler[] { new CSharpTokenDecompiler() };
}

internal sealed class CSharpTokenDecompiler : IDecompiler {
    public Guid GenericGuid => DecompilerConstants.LANGUAGE_CSHARP;

    public void Decompile(TypeDef type, IDecompilerOutput output, DecompilationContext ctx) =>
        Decompile(type.Module, type.MDToken.Raw, output);

    public void Decompile(MethodDef method, IDecompilerOutput output, DecompilationContext ctx) =>
        Decompile(method.Module, method.MDToken.Raw, output);

    /// <summary>One per module, like the worker's module cache, so a file is read once.</summary>
    private readonly Dictionary<ModuleDef, CSharpDecompiler> decompilers = new();

    private void Decompile(ModuleDef module, uint token, IDecompilerOutput output) {
        if (!decompilers.TryGetValue(module, out var decompiler))
            decompilers[module] = decompiler = new CSharpDecompiler(module.Location, new DecompilerSettings());
        output.Write(decompiler.DecompileAsString(MetadataTokens.EntityHandle((int)token)));
    }
}
