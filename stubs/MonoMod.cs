// Stands in for MonoMod's RuntimeDetour and Cil: Lib.Harmony does the detouring, a prefix running
// the hooks of a method and a transpiler its IL manipulators, on Harmony's own CodeInstructions.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using MonoMod.Cil;

namespace MonoMod {
    /// <summary>
    /// Every hook and manipulator of a method, in the order added; each change patches it anew.
    /// </summary>
    public static class Detours {
        private static readonly Harmony Harmony = new("DarkTheme.Stubs.MonoMod");
        private static readonly Dictionary<MethodBase, List<Delegate>> Hooks = new(), Manipulators = new();
        private static readonly Dictionary<MethodBase, Action<object[]>> Originals = new();
        private static readonly Dictionary<(MethodBase, int), Delegate> Origs = new();
        // The method whose next call runs its own body, for the innermost orig.
        [ThreadStatic] private static MethodBase Bypass;

        public static void Add(MethodBase method, Delegate hook) => Change(method, hook, true);
        public static void Remove(MethodBase method, Delegate hook) => Change(method, hook, false);

        private static void Change(MethodBase method, Delegate hook, bool add) {
            method = MethodBase.GetMethodFromHandle(method.MethodHandle);
            Dictionary<MethodBase, List<Delegate>> table = hook is ILContext.Manipulator ? Manipulators : Hooks;
            if (!table.TryGetValue(method, out List<Delegate> list)) table[method] = list = new();
            if (add) list.Add(hook); else list.Remove(hook);
            Origs.Clear();
            Harmony.Unpatch(method, HarmonyPatchType.All, Harmony.Id);
            bool hooked = Hooks.GetValueOrDefault(method)?.Count > 0, manipulated = Manipulators.GetValueOrDefault(method)?.Count > 0;
            if (hooked || manipulated) {
                Harmony.Patch(method,
                    prefix: hooked ? new HarmonyMethod(typeof(Detours), nameof(Prefix)) : null,
                    transpiler: manipulated ? new HarmonyMethod(typeof(Detours), nameof(Transpiler)) : null);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args) {
            if (Bypass == __originalMethod) {
                Bypass = null;
                return true;
            }
            Run(__originalMethod, Hooks[__originalMethod].Count - 1, __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray());
            return false;
        }

        /// <summary>
        /// Runs the hook at level with an orig that runs the level below; below the first hook, the
        /// method's own body.
        /// </summary>
        public static void Run(MethodBase method, int level, object[] args) {
            if (level < 0) {
                Bypass = method;
                try { Original(method)(args); } finally { Bypass = null; }
                return;
            }
            Delegate hook = Hooks[method][level];
            if (!Origs.TryGetValue((method, level), out Delegate orig)) {
                Type origType = hook.Method.GetParameters()[0].ParameterType;
                ParameterExpression[] ps = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                Origs[(method, level)] = orig = Expression.Lambda(origType, Expression.Call(typeof(Detours).GetMethod(nameof(Run)),
                    Expression.Constant(method, typeof(MethodBase)), Expression.Constant(level - 1),
                    Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))))), ps).Compile();
            }
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, args.Prepend(orig).ToArray(), null);
        }

        /// <summary>
        /// Calls the method without virtual dispatch, so a hooked base method runs its own body.
        /// </summary>
        private static Action<object[]> Original(MethodBase method) {
            if (Originals.TryGetValue(method, out Action<object[]> call)) return call;
            Type[] types = (method.IsStatic ? Type.EmptyTypes : new[] { method.DeclaringType }).Concat(method.GetParameters().Select(p => p.ParameterType)).ToArray();
            DynamicMethod dm = new("orig_" + method.Name, null, new[] { typeof(object[]) }, typeof(Detours).Module, true);
            ILGenerator il = dm.GetILGenerator();
            for (int i = 0; i < types.Length; i++) {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldc_I4, i);
                il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Unbox_Any, types[i]);
            }
            il.Emit(OpCodes.Call, (MethodInfo) method);
            il.Emit(OpCodes.Ret);
            return Originals[method] = dm.CreateDelegate<Action<object[]>>();
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original) {
            ILContext il = new(instructions.ToList());
            foreach (ILContext.Manipulator manipulator in Manipulators[original].ToList()) manipulator(il);
            return il.Instrs;
        }
    }
}

namespace MonoMod.RuntimeDetour {
    /// <summary>
    /// While it lives, every call of from runs to with orig, the instance if any, and the arguments.
    /// </summary>
    public class Hook : IDisposable {
        private readonly MethodBase From;
        private readonly Delegate To;

        public Hook(MethodBase from, Delegate to) {
            From = from;
            To = to;
            Detours.Add(from, to);
        }

        public void Dispose() => Detours.Remove(From, To);
    }
}

namespace MonoMod.Cil {
    /// <summary>
    /// MonoMod's MoveType also has AfterLabel; here only Before and After exist, and
    /// MoveAfterLabels does that work.
    /// </summary>
    public enum MoveType { Before, After }

    /// <summary>
    /// MonoMod's ILLabel points at its target instruction; this one holds a Harmony Label, which
    /// GotoLabel finds in the instructions' label lists.
    /// </summary>
    public class ILLabel {
        public Label Label;
    }

    public class ILContext {
        public delegate void Manipulator(ILContext il);

        public readonly List<CodeInstruction> Instrs;

        public ILContext(List<CodeInstruction> instrs) => Instrs = instrs;
    }

    /// <summary>
    /// Stands between two instructions; Index is the one after it.
    /// </summary>
    public class ILCursor {
        private readonly List<CodeInstruction> Instrs;
        private int index;
        private bool afterLabels;

        public ILCursor(ILContext il) => Instrs = il.Instrs;

        public int Index {
            get => index;
            set { index = value; afterLabels = false; }
        }

        public bool TryGotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates) {
            for (int i = Index; i + predicates.Length <= Instrs.Count; i++) {
                if (Matches(i, predicates)) {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike MonoMod's TryGotoPrev, this takes no MoveType and always leaves the cursor before
        /// the match.
        /// </summary>
        public bool TryGotoPrev(params Func<CodeInstruction, bool>[] predicates) {
            for (int i = Index - 1; i >= 0; i--) {
                if (Matches(i, predicates)) {
                    Index = i;
                    return true;
                }
            }
            return false;
        }

        private bool Matches(int at, Func<CodeInstruction, bool>[] predicates)
            => at + predicates.Length <= Instrs.Count && predicates.Select((match, i) => match(Instrs[at + i])).All(matched => matched);

        public void GotoLabel(ILLabel label, MoveType moveType)
            => Index = Instrs.FindIndex(instr => instr.labels.Contains(label.Label)) + (moveType == MoveType.After ? 1 : 0);

        /// <summary>The next instruction emitted takes over the labels of the one after the cursor.</summary>
        public void MoveAfterLabels() => afterLabels = true;

        /// <summary>
        /// Emits a plain call to the delegate's method and drops its target. Only a static method
        /// therefore behaves as in MonoMod, whose EmitDelegate also carries closures and instance
        /// delegates.
        /// </summary>
        public void EmitDelegate<T>(T callback) where T : Delegate => Emit(new CodeInstruction(OpCodes.Call, callback.Method));
        public void EmitLdcI4(int value) => Emit(new CodeInstruction(OpCodes.Ldc_I4, value));

        private void Emit(CodeInstruction instr) {
            if (afterLabels && index < Instrs.Count) {
                instr.labels.AddRange(Instrs[index].labels);
                Instrs[index].labels.Clear();
            }
            Instrs.Insert(index, instr);
            Index = index + 1;
        }
    }

    public static class ILPatternMatchingExt {
        public static bool MatchRet(this CodeInstruction instr) => instr.opcode == OpCodes.Ret;
        public static bool MatchCall<T>(this CodeInstruction instr, string name) => instr.opcode == OpCodes.Call && Names<T>(instr.operand, name);
        public static bool MatchCallvirt<T>(this CodeInstruction instr, string name) => instr.opcode == OpCodes.Callvirt && Names<T>(instr.operand, name);
        public static bool MatchLdfld<T>(this CodeInstruction instr, string name) => instr.opcode == OpCodes.Ldfld && Names<T>(instr.operand, name);
        public static bool MatchLdcR4(this CodeInstruction instr, float value) => instr.opcode == OpCodes.Ldc_R4 && instr.operand is float f && f == value;
        public static bool MatchBr(this CodeInstruction instr, out ILLabel label) => Branch(instr, OpCodes.Br, OpCodes.Br_S, out label);
        public static bool MatchBrfalse(this CodeInstruction instr, out ILLabel label) => Branch(instr, OpCodes.Brfalse, OpCodes.Brfalse_S, out label);

        private static bool Names<T>(object operand, string name) => operand is MemberInfo member && member.DeclaringType == typeof(T) && member.Name == name;

        private static bool Branch(CodeInstruction instr, OpCode longForm, OpCode shortForm, out ILLabel label) {
            label = instr.opcode == longForm || instr.opcode == shortForm ? new ILLabel { Label = (Label) instr.operand } : null;
            return label != null;
        }
    }
}
