// Stand-in for MonoMod (no registry serves it): only what AiqueOdio calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
namespace MonoMod.RuntimeDetour.HookGen
{
    internal static class HookEndpoints
    {
        static readonly Dictionary<Type, List<Delegate>> hooks = new Dictionary<Type, List<Delegate>>();
        static List<Delegate> Of(Type type) => hooks.TryGetValue(type, out var list) ? list : hooks[type] = new List<Delegate>();
        internal static void Add(Delegate hook) { if (hook != null) Of(hook.GetType()).Add(hook); }
        internal static void Remove(Delegate hook) { if (hook != null) { var list = Of(hook.GetType()); int i = list.LastIndexOf(hook); if (i >= 0) list.RemoveAt(i); } }
        internal static int Count(Type hookType) => Of(hookType).Count;
        /// <summary>
        /// Hooks take effect only inside stub methods that call Chain themselves, whereas MonoMod's
        /// On hooks detour the real method for every caller.
        /// </summary>
        internal static TOrig Chain<TOrig, THook>(TOrig body) where TOrig : Delegate where THook : Delegate
        {
            foreach (THook hook in Of(typeof(THook)).ToArray()) body = Wrap<TOrig, THook>.Make(hook, body);
            return body;
        }
        static class Wrap<TOrig, THook> where TOrig : Delegate where THook : Delegate
        {
            internal static readonly Func<THook, TOrig, TOrig> Make = Build();
            static Func<THook, TOrig, TOrig> Build()
            {
                var hook = Expression.Parameter(typeof(THook)); var orig = Expression.Parameter(typeof(TOrig));
                var args = typeof(TOrig).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
                var inner = Expression.Lambda<TOrig>(Expression.Invoke(hook, new Expression[] { orig }.Concat(args)), args);
                return Expression.Lambda<Func<THook, TOrig, TOrig>>(inner, hook, orig).Compile();
            }
        }
    }
    internal static class ILHookEndpoints
    {
        static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        static readonly Dictionary<MethodBase, ILContext> last = new Dictionary<MethodBase, ILContext>();
        internal static void Add(MethodBase method, ILContext.Manipulator manipulator)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            if (!manipulators.TryGetValue(method, out var list)) manipulators[method] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
            try { Apply(method); } catch { list.Remove(manipulator); Apply(method); throw; }
        }
        internal static void Remove(MethodBase method, ILContext.Manipulator manipulator) { if (method != null && manipulators.TryGetValue(method, out var list) && list.Remove(manipulator)) Apply(method); }
        internal static ILContext Last(MethodBase method) => method != null && last.TryGetValue(method, out var context) ? context : null;
        /// <summary>
        /// Manipulators run on a fresh Cecil copy of the method read from the assembly file, and
        /// the edited body is only kept in last for Last to return. Unlike MonoMod's ILHook, the
        /// running method is never patched.
        /// </summary>
        static void Apply(MethodBase method)
        {
            var type = AssemblyDefinition.ReadAssembly(method.Module.Assembly.Location, new ReaderParameters { InMemory = true }).MainModule.GetType(method.DeclaringType.FullName.Replace('+', '/'));
            var names = method.GetParameters().Select(p => p.ParameterType.Name);
            var context = new ILContext(type.Methods.First(m => m.Name == method.Name && m.Parameters.Select(p => p.ParameterType.Name).SequenceEqual(names)));
            last[method] = context;
            foreach (var manipulator in manipulators[method].ToArray()) manipulator(context);
        }
    }
}
namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        readonly MethodBase method; readonly ILContext.Manipulator manipulator;
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) => HookGen.ILHookEndpoints.Add(method = from, this.manipulator = manipulator);
        public void Dispose() => HookGen.ILHookEndpoints.Remove(method, manipulator);
    }
}
namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        public ILContext(MethodDefinition method) => Method = method;
        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
    }
    public class ILCursor
    {
        internal static readonly List<Delegate> Delegates = new List<Delegate>();
        int index; bool skip; Instruction labelled;
        public ILCursor(ILContext context) => Context = context;
        public ILContext Context { get; }
        public int Index { get => index; set { index = value; skip = false; labelled = null; } }
        Mono.Collections.Generic.Collection<Instruction> Instrs => Context.Body.Instructions;
        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int i = index + (skip ? 1 : 0); i + predicates.Length <= Instrs.Count; i++)
                if (predicates.Select((p, j) => p(Instrs[i + j])).All(b => b))
                {
                    Index = moveType == MoveType.After ? i + predicates.Length : i;
                    skip = moveType != MoveType.After;
                    labelled = moveType == MoveType.AfterLabel ? Instrs[i] : null;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Only instructions whose single operand is the found instruction are retargeted, so
        /// switch target arrays keep pointing at it, unlike MonoMod's AfterLabel, which moves those
        /// labels as well.
        /// </summary>
        ILCursor Put(Instruction instruction)
        {
            // AfterLabel: branches to the found instruction now reach the first one emitted before it.
            if (labelled != null) foreach (var branch in Instrs.Where(i => i.Operand == labelled)) branch.Operand = instruction;
            Instrs.Insert(index, instruction); Index = index + 1; return this;
        }
        public ILCursor Emit(OpCode opcode) => Put(Instruction.Create(opcode));
        public ILCursor Emit(OpCode opcode, VariableDefinition variable) => Put(Instruction.Create(opcode, variable));
        /// <summary>
        /// The callback is stored in Delegates, and the emitted call refers to InvokeDelegate on
        /// ILCursor. Because the edited IL is never loaded, the callback never runs, whereas in
        /// MonoMod it runs each time the patched method reaches that point.
        /// </summary>
        public int EmitDelegate<T>(T callback) where T : Delegate
        {
            int key = Delegates.Count; Delegates.Add(callback);
            var module = Context.Method.Module; var invoke = typeof(T).GetMethod("Invoke");
            var invoker = new MethodReference("InvokeDelegate", module.ImportReference(invoke.ReturnType), module.ImportReference(typeof(ILCursor)));
            foreach (var p in invoke.GetParameters()) invoker.Parameters.Add(new ParameterDefinition(module.ImportReference(p.ParameterType)));
            invoker.Parameters.Add(new ParameterDefinition(module.TypeSystem.Int32));
            Put(Instruction.Create(OpCodes.Ldc_I4, key)).Put(Instruction.Create(OpCodes.Call, invoker));
            return key;
        }
    }
    public static class ILPatternMatchingExt
    {
        static bool Is(TypeReference type, Type t) => type.FullName == t.FullName.Replace('+', '/');
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.OpCode == OpCodes.Ldfld && instr.Operand is FieldReference f && f.Name == name && Is(f.DeclaringType, typeof(T));
        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) => (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Callvirt) && instr.Operand is MethodReference m && m.Name == name && Is(m.DeclaringType, typeof(T));
    }
}
