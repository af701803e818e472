// Stand-in for Mirror's weaver, run by src/Campus.csproj on the compiled scripts. A [Command]'s
// sender parameter gets the calling client's connection; a [TargetRpc] whose target is another
// client's connection returns at once, since that client is not in this process.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

public static class Program
{
    public static int Main(string[] args)
    {
        bool changed = false;
        using (ModuleDefinition module = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = true }))
        {
            // Mirror's weaver turns these methods into generated network calls that send to the
            // server or the target client. This pass only adds a prologue at the start of each
            // body and sends nothing.
            foreach (MethodDefinition method in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody))
            {
                CustomAttribute attribute = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Namespace == "Mirror"
                    && (a.AttributeType.Name == "CommandAttribute" || a.AttributeType.Name == "TargetRpcAttribute"));
                ParameterDefinition connection = attribute == null ? null : attribute.AttributeType.Name == "CommandAttribute"
                    ? method.Parameters.LastOrDefault(p => p.ParameterType.Name == "NetworkConnectionToClient")
                    : method.Parameters.FirstOrDefault(p => p.ParameterType.Name.StartsWith("NetworkConnection"));
                if (connection == null) continue;
                ILProcessor il = method.Body.GetILProcessor();
                Instruction first = method.Body.Instructions[0];
                var weaved = new TypeReference("Mirror", "Weaved", module, connection.ParameterType.Scope);
                if (method.Body.Instructions.Take(2).Any(i => i.Operand is MethodReference m && m.DeclaringType.FullName == weaved.FullName)) continue;
                if (attribute.AttributeType.Name == "CommandAttribute")
                {
                    var sender = new MethodReference("CommandSender", connection.ParameterType, weaved);
                    il.InsertBefore(first, il.Create(OpCodes.Call, sender));
                    il.InsertBefore(first, il.Create(OpCodes.Starg, connection));
                }
                else
                {
                    var onThisClient = new MethodReference("IsOnThisClient", module.TypeSystem.Boolean, weaved);
                    onThisClient.Parameters.Add(new ParameterDefinition(new TypeReference("Mirror", "NetworkConnection", module, connection.ParameterType.Scope)));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg, connection));
                    il.InsertBefore(first, il.Create(OpCodes.Call, onThisClient));
                    il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                    il.InsertBefore(first, il.Create(OpCodes.Ret));
                }
                changed = true;
            }
            if (changed)
            {
                module.Write(new WriterParameters { WriteSymbols = true });
            }
        }
        Console.WriteLine("Weaver: " + (changed ? "wove " : "left ") + args[0]);
        return 0;
    }
}
