// Stand-in for the hooking library (MonoMod.Cil, MonoMod.RuntimeDetour, MonoMod.Utils): only the
// members the mod calls. An IL hook reads the target method's body from this assembly's file with
// Mono.Cecil, runs its manipulators on it and compiles the result into a DynamicMethod; the
// stand-in's hookable methods run that body (ILHooks.TryRun) while a hook is registered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Cil;
using SRE = System.Reflection.Emit;

namespace MonoMod.Cil {
    public enum MoveType { Before, After }

    public class ILLabel {
        public Instruction Target;
    }

    public class ILContext {
        public delegate void Manipulator(ILContext il);

        public readonly MethodDefinition Method;
        // Reflection members of the instructions an edit inserted, for the compiler.
        internal readonly Dictionary<Instruction, MemberInfo> Inserted = new();

        public ILContext(MethodDefinition method) {
            Method = method;
        }

        public Collection<Instruction> Instrs => Method.Body.Instructions;

        public ILLabel DefineLabel() => new ILLabel();
    }

    /// <summary>
    /// MonoMod's ILCursor also moves by pattern (GotoNext, TryGotoNext and the like) and can emit
    /// any opcode. This one is positioned only through Index and emits only the few forms below.
    /// </summary>
    public class ILCursor {
        public readonly ILContext Context;
        private int index;

        public ILCursor(ILContext il) {
            Context = il;
        }

        public Collection<Instruction> Instrs => Context.Instrs;

        /// <summary>The index of the next instruction; a negative index counts from the end.</summary>
        public int Index {
            get => index;
            set => index = value < 0 ? value + Instrs.Count : value;
        }

        public void MarkLabel(ILLabel label) => label.Target = Instrs[index];

        private ILCursor Emit(OpCode opCode, object operand = null, MemberInfo member = null) {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            if (member != null) {
                Context.Inserted[instr] = member;
            }
            Instrs.Insert(index++, instr);
            return this;
        }

        public ILCursor EmitLdloc(int local) => Emit(OpCodes.Ldloc, Context.Method.Body.Variables[local]);

        public ILCursor EmitLdarg0() => Emit(OpCodes.Ldarg_0);

        public ILCursor EmitBrtrue(ILLabel label) => Emit(OpCodes.Brtrue, label);

        /// <summary>Calls the delegate's static method, which takes its arguments from the stack.</summary>
        public ILCursor EmitDelegate<T>(T del) where T : Delegate =>
            Emit(OpCodes.Call, Context.Method.Module.ImportReference(del.Method), del.Method);
    }

    public static class ILPatternMatchingExt {
        private static int? Local(Instruction instr, Code first, Code shortForm, Code longForm) {
            if (instr.OpCode.Code >= first && instr.OpCode.Code <= first + 3) {
                return instr.OpCode.Code - first;
            }
            return instr.OpCode.Code == shortForm || instr.OpCode.Code == longForm ? instr.Operand switch {
                VariableDefinition variable => variable.Index,
                ParameterDefinition parameter => parameter.Sequence,
                _ => null
            } : null;
        }

        private static bool Is(TypeReference type, Type expected) =>
            type.GetElementType().FullName == (expected.IsGenericType ? expected.GetGenericTypeDefinition() : expected).FullName.Replace('+', '/');

        private static bool MatchField(Instruction instr, Code code, Type type, string name) =>
            instr.OpCode.Code == code && instr.Operand is FieldReference field && field.Name == name && Is(field.DeclaringType, type);

        public static bool MatchLdloc(this Instruction instr, int index) => Local(instr, Code.Ldloc_0, Code.Ldloc_S, Code.Ldloc) == index;
        public static bool MatchLdloc1(this Instruction instr) => instr.MatchLdloc(1);
        public static bool MatchLdloc2(this Instruction instr) => instr.MatchLdloc(2);
        public static bool MatchLdloc3(this Instruction instr) => instr.MatchLdloc(3);
        public static bool MatchStloc(this Instruction instr, int index) => Local(instr, Code.Stloc_0, Code.Stloc_S, Code.Stloc) == index;
        public static bool MatchLdarg(this Instruction instr, int index) => Local(instr, Code.Ldarg_0, Code.Ldarg_S, Code.Ldarg) == index;
        public static bool MatchLdfld(this Instruction instr, Type type, string name) => MatchField(instr, Code.Ldfld, type, name);
        public static bool MatchLdfld<T>(this Instruction instr, string name) => MatchField(instr, Code.Ldfld, typeof(T), name);
        public static bool MatchLdfld(this Instruction instr, FieldInfo field) => MatchField(instr, Code.Ldfld, field.DeclaringType, field.Name);
        public static bool MatchStfld(this Instruction instr, Type type, string name) => MatchField(instr, Code.Stfld, type, name);
        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode.Code == Code.Ldc_R4 && (float) instr.Operand == value;
        public static bool MatchMul(this Instruction instr) => instr.OpCode.Code == Code.Mul;

        public static bool MatchCallOrCallvirt<T>(this Instruction instr, string name) =>
            (instr.OpCode.Code == Code.Call || instr.OpCode.Code == Code.Callvirt) && instr.Operand is MethodReference method &&
            method.Name == name && Is(method.DeclaringType, typeof(T));
    }
}

namespace MonoMod.RuntimeDetour {
    /// <summary>
    /// MonoMod's ILHook rewrites the method itself, so every caller runs the edit. This one only
    /// registers the manipulator with ILHooks, so the edited body runs only where code asks
    /// ILHooks.TryRun for it, such as Coroutine.Update. A direct call still runs the unedited
    /// method.
    /// </summary>
    public class ILHook : IDisposable {
        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            this.method = method;
            this.manipulator = manipulator;
            ILHooks.Add(method, manipulator);
        }

        public void Dispose() => ILHooks.Remove(method, manipulator);
    }
}

namespace MonoMod.Utils {
    public class DynamicData {
        private static readonly ConditionalWeakTable<object, DynamicData> all = new();
        private readonly Dictionary<string, object> values = new();

        /// <summary>
        /// MonoMod's DynamicData also reads and writes the target's real fields and properties by
        /// name. This one keeps only the values given to Set, held per target object in a weak
        /// table.
        /// </summary>
        public static DynamicData For(object target) => all.GetValue(target, _ => new DynamicData());

        /// <summary>A key never set reads as null, which a value type can't take.</summary>
        public T Get<T>(string name) => (T) values.GetValueOrDefault(name);

        public void Set(string name, object value) => values[name] = value;
    }

    public static class Extensions {
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType
                .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}

namespace MonoMod {
    /// <summary>The registered IL hooks of each method, and the edited body compiled from them.</summary>
    public static class ILHooks {
        private static readonly Dictionary<MethodBase, (List<ILContext.Manipulator> Manipulators, SRE.DynamicMethod Body)> hooked = new();

        private static readonly Dictionary<string, SRE.OpCode> opCodes = typeof(SRE.OpCodes).GetFields()
            .Select(field => (SRE.OpCode) field.GetValue(null)).ToDictionary(op => op.Name);

        internal static void Add(MethodBase method, ILContext.Manipulator manipulator) {
            List<ILContext.Manipulator> manipulators = hooked.TryGetValue(method, out var entry) ? entry.Manipulators : new();
            hooked[method] = (manipulators, Compile(method, manipulators.Append(manipulator)));
            manipulators.Add(manipulator);
        }

        internal static void Remove(MethodBase method, ILContext.Manipulator manipulator) {
            if (hooked.TryGetValue(method, out var entry) && entry.Manipulators.Remove(manipulator)) {
                if (entry.Manipulators.Count == 0) {
                    hooked.Remove(method);
                } else {
                    hooked[method] = (entry.Manipulators, Compile(method, entry.Manipulators));
                }
            }
        }

        /// <summary>Runs the edited body of a hooked method; false when the method is not hooked.</summary>
        public static bool TryRun(MethodBase method, out object result, params object[] args) {
            result = null;
            if (!hooked.TryGetValue(method, out var entry)) {
                return false;
            }
            try {
                result = entry.Body.Invoke(null, args);
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
            return true;
        }

        private static SRE.DynamicMethod Compile(MethodBase method, IEnumerable<ILContext.Manipulator> manipulators) {
            using ModuleDefinition module = ModuleDefinition.ReadModule(method.Module.Assembly.Location);
            ILContext context = new((MethodDefinition) module.LookupToken(method.MetadataToken));
            foreach (ILContext.Manipulator manipulator in manipulators) {
                manipulator(context);
            }
            Mono.Cecil.Cil.MethodBody body = context.Method.Body;

            Type[] parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
            if (!method.IsStatic) {
                parameters = parameters.Prepend(method.DeclaringType).ToArray();
            }
            SRE.DynamicMethod dynamicMethod = new(method.Name, (method as MethodInfo)?.ReturnType ?? typeof(void), parameters, method.DeclaringType, true);
            SRE.ILGenerator il = dynamicMethod.GetILGenerator();
            SRE.LocalBuilder[] locals = method.GetMethodBody().LocalVariables.Select(local => il.DeclareLocal(local.LocalType)).ToArray();
            Dictionary<Instruction, SRE.Label> labels = body.Instructions.ToDictionary(instr => instr, _ => il.DefineLabel());
            Type[] typeArgs = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
            Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;

            foreach (Instruction instr in body.Instructions) {
                foreach (ExceptionHandler handler in body.ExceptionHandlers) {
                    if (handler.HandlerEnd == instr) {
                        il.EndExceptionBlock();
                    }
                }
                foreach (ExceptionHandler handler in body.ExceptionHandlers) {
                    if (handler.TryStart == instr) {
                        il.BeginExceptionBlock();
                    }
                    if (handler.HandlerStart == instr) {
                        if (handler.HandlerType == ExceptionHandlerType.Fault) {
                            il.BeginFaultBlock();
                        } else {
                            il.BeginFinallyBlock();
                        }
                    }
                }
                il.MarkLabel(labels[instr]);
                // EndExceptionBlock writes the handler's closing endfinally itself.
                if (instr.OpCode.Code == Code.Endfinally && body.ExceptionHandlers.Any(handler => handler.HandlerEnd == instr.Next)) {
                    continue;
                }

                // Short forms are widened, since an edit can push a branch target out of their range.
                string name = instr.OpCode.OperandType is OperandType.ShortInlineBrTarget or OperandType.ShortInlineVar or OperandType.ShortInlineArg
                    ? instr.OpCode.Name[..^2] : instr.OpCode.Name;
                SRE.OpCode op = opCodes.TryGetValue(name, out SRE.OpCode found) ? found : opCodes[name.Replace(".any", "")];
                switch (instr.Operand) {
                    case null: il.Emit(op); break;
                    case Instruction target: il.Emit(op, labels[target]); break;
                    case ILLabel label: il.Emit(op, labels[label.Target]); break;
                    case Instruction[] targets: il.Emit(op, targets.Select(target => labels[target]).ToArray()); break;
                    case VariableDefinition variable: il.Emit(op, locals[variable.Index]); break;
                    case ParameterDefinition parameter: il.Emit(op, (short) parameter.Sequence); break;
                    case sbyte value: il.Emit(op, value); break;
                    case byte value: il.Emit(op, value); break;
                    case int value: il.Emit(op, value); break;
                    case long value: il.Emit(op, value); break;
                    case float value: il.Emit(op, value); break;
                    case double value: il.Emit(op, value); break;
                    case string value: il.Emit(op, value); break;
                    case MemberReference reference:
                        MemberInfo member = context.Inserted.TryGetValue(instr, out MemberInfo inserted) ? inserted
                            : method.Module.ResolveMember(reference.MetadataToken.ToInt32(), typeArgs, methodArgs);
                        switch (member) {
                            case Type type: il.Emit(op, type); break;
                            case ConstructorInfo constructor: il.Emit(op, constructor); break;
                            case MethodInfo callee: il.Emit(op, callee); break;
                            case FieldInfo field: il.Emit(op, field); break;
                        }
                        break;
                }
            }
            return dynamicMethod;
        }
    }
}
