// Stand-in for HarmonyX's `ref bool __runOriginal` in a prefix (the prefix reads whether the
// original still runs and may stop it), which Lib.Harmony passes by value only: such a prefix is
// patched through a generated prefix that takes the flag by value, hands it on by reference and
// returns it; the class's other patches are applied as its attributes say.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace HarmonyLib
{
    internal static class RunOriginal
    {
        private const string Flag = "__runOriginal";
        private static ModuleBuilder _module;
        private static readonly HashSet<string> Granted = new();

        private static bool TakesFlagByRef(MethodInfo m) => m.GetParameters().Any(p => p.Name == Flag && p.ParameterType.IsByRef);

        /// <summary>Patches the class when one of its prefixes takes the flag by reference; false when none does.</summary>
        internal static bool Patch(Harmony harmony, Type type)
        {
            List<MethodInfo> methods = AccessTools.GetDeclaredMethods(type);
            if (!methods.Any(TakesFlagByRef)) return false;
            List<HarmonyMethod> classInfo = HarmonyMethodExtensions.GetFromType(type);
            foreach (MethodInfo m in methods)
            {
                List<HarmonyMethod> own = HarmonyMethodExtensions.GetFromMethod(m);
                if (own.Count == 0) continue;
                HarmonyMethod info = HarmonyMethod.Merge(classInfo.Concat(own).ToList());
                MethodBase original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                bool prefix = m.IsDefined(typeof(HarmonyPrefix)) || m.Name == "Prefix";
                var patch = new HarmonyMethod(TakesFlagByRef(m) ? Wrap(m) : m, info.priority);
                if (prefix) harmony.Patch(original, prefix: patch);
                else harmony.Patch(original, postfix: patch);
            }
            return true;
        }

        /// <summary>A public static prefix with the same parameters, the flag by value, returning it.</summary>
        private static MethodInfo Wrap(MethodInfo prefix)
        {
            _module ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("RunOriginalPrefixes"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("RunOriginalPrefixes");
            string target = prefix.DeclaringType.Assembly.GetName().Name;
            if (Granted.Add(target))
                ((AssemblyBuilder)_module.Assembly).SetCustomAttribute(new CustomAttributeBuilder(
                    typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor(new[] { typeof(string) }), new object[] { target }));
            ParameterInfo[] ps = prefix.GetParameters();
            int flag = Array.FindIndex(ps, p => p.Name == Flag);
            TypeBuilder tb = _module.DefineType(prefix.DeclaringType.FullName + "_" + prefix.Name, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder mb = tb.DefineMethod(prefix.Name, MethodAttributes.Public | MethodAttributes.Static, typeof(bool),
                ps.Select((p, i) => i == flag ? typeof(bool) : p.ParameterType).ToArray());
            for (int i = 0; i < ps.Length; i++) mb.DefineParameter(i + 1, ParameterAttributes.None, ps[i].Name);
            ILGenerator il = mb.GetILGenerator();
            LocalBuilder run = il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Ldarg, flag);
            il.Emit(OpCodes.Stloc, run);
            for (int i = 0; i < ps.Length; i++)
                if (i == flag) il.Emit(OpCodes.Ldloca, run); else il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, prefix);
            il.Emit(OpCodes.Ldloc, run);
            il.Emit(OpCodes.Ret);
            return tb.CreateType().GetMethod(prefix.Name);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the generated prefixes call the private prefixes they wrap (the runtime honours it).</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { AssemblyName = assemblyName; }
        public string AssemblyName { get; }
    }
}
