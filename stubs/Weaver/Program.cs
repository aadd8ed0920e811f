// Stands in for FishNet's code generation: after the game compiles, every method marked
// [ServerRpc], [ObserversRpc] or [TargetRpc] gets the prologue
//     if (!this.RpcPrologue("Method", new object[] { arg1, arg2, ... })) return;
// so that NetworkBehaviour decides where (and whether) the call runs. Running it twice changes nothing.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

/// <summary>
/// Loads the assembly into memory, with its portable PDB if one sits beside it, and puts the
/// prologue call before the first instruction of each RPC method that has a body, so a false result
/// returns before the body runs. A method whose first call is already RpcPrologue counts as woven.
/// The file is rewritten only when some method changed, and any error, such as a static or non-void
/// RPC, gives exit code 1.
/// </summary>
static class Program
{
    static readonly string[] RpcAttributes = { "ServerRpcAttribute", "ObserversRpcAttribute", "TargetRpcAttribute" };
    const string BaseName = "FishNet.Object.NetworkBehaviour";

    static int Main(string[] args)
    {
        try
        {
            if (args.Length != 1) throw new ArgumentException("usage: Weaver <assembly.dll>");
            string path = Path.GetFullPath(args[0]), pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            var rp = new ReaderParameters { InMemory = true, ReadSymbols = symbols };
            if (symbols) { rp.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb)); rp.SymbolReaderProvider = new PortablePdbReaderProvider(); }
            int count = 0, already = 0;
            using (var asm = AssemblyDefinition.ReadAssembly(path, rp))
            {
                var module = asm.MainModule;
                foreach (var type in module.GetTypes())
                    foreach (var method in type.Methods)
                        if (method.HasBody && method.CustomAttributes.Any(a => RpcAttributes.Contains(a.AttributeType.Name)))
                            if (Weave(module, method)) count++; else already++;
                if (count > 0) asm.Write(path, new WriterParameters { WriteSymbols = symbols });
            }
            Console.WriteLine($"Weaver: {count} RPC methods woven in {Path.GetFileName(path)}" + (already > 0 ? $" ({already} already woven)" : ""));
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Weaver: error: {e.Message}");
            return 1;
        }
    }

    static bool Weave(ModuleDefinition module, MethodDefinition method)
    {
        if (method.IsStatic || method.ReturnType.MetadataType != MetadataType.Void)
            throw new InvalidOperationException($"RPC {method.FullName} must be a void instance method");
        var body = method.Body;
        var firstCall = body.Instructions.FirstOrDefault(i => i.OpCode == OpCodes.Call || i.OpCode == OpCodes.Callvirt);
        if (firstCall?.Operand is MethodReference m && m.Name == "RpcPrologue") return false; // already woven

        var prologue = new MethodReference("RpcPrologue", module.TypeSystem.Boolean, FindBase(module, method.DeclaringType)) { HasThis = true };
        prologue.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        prologue.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var first = body.Instructions[0];
        void Emit(Instruction i) => il.InsertBefore(first, i);
        Emit(il.Create(OpCodes.Ldarg_0));
        Emit(il.Create(OpCodes.Ldstr, method.Name));
        Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        Emit(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
        foreach (var p in method.Parameters)
        {
            var t = p.ParameterType;
            Emit(il.Create(OpCodes.Dup));
            Emit(il.Create(OpCodes.Ldc_I4, p.Index));
            Emit(il.Create(OpCodes.Ldarg, p));
            if (t is ByReferenceType r) { t = r.ElementType; Emit(il.Create(OpCodes.Ldobj, t)); }
            if (t.IsValueType || t.IsGenericParameter) Emit(il.Create(OpCodes.Box, t));
            Emit(il.Create(OpCodes.Stelem_Ref));
        }
        Emit(il.Create(OpCodes.Call, prologue));
        Emit(il.Create(OpCodes.Brtrue, first));
        Emit(il.Create(OpCodes.Ret));
        body.OptimizeMacros();
        return true;
    }

    // The TypeReference (or TypeDefinition) for NetworkBehaviour, found along the base-type chain.
    static TypeReference FindBase(ModuleDefinition module, TypeDefinition type)
    {
        for (var t = type.BaseType; t != null; t = (t as TypeDefinition)?.BaseType)
            if (t.FullName == BaseName) return t;
        return module.GetTypeReferences().FirstOrDefault(t => t.FullName == BaseName)
            ?? throw new InvalidOperationException($"{type.FullName} has RPCs but no {BaseName} reference");
    }
}
