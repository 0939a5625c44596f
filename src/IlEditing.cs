/*
 * Edits method bodies in a loaded module. Each public operation resolves the method through the
 * session, finds instructions by their current IL offset and changes the instruction list. It then
 * marks the session dirty and recomputes offsets before describing the result as text, so the
 * offsets a caller passes refer to the layout left by the previous edit. Create turns an opcode
 * name and a JSON operand into an instruction, resolving branch targets by offset and members by
 * full name within the method's own module. Swap keeps jumps, switch tables and exception handler
 * bounds pointing at instructions still in the list.
 */
using System.Reflection;
using System.Text.Json;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace ILWorkbench.Helper;

/// <summary>
/// IL editing through dnlib: resolve a method by identity, then mutate its instruction
/// list — replace, insert, remove, or patch a constant operand.
/// Callers name OpCodes as <c>OpCode.Name</c> strings and pass operands as JSON values shaped
/// by the operand kind.
/// </summary>
public static class IlEditing
{
    private static readonly Dictionary<string, OpCode> OpCodesByName = BuildOpCodeTable();

    /// <summary>
    /// Reflects over the public static fields of dnlib's OpCodes and keys each OpCode by its Name,
    /// ignoring case, so "ldc.i4.s" and "LDC.I4.S" both resolve; a field whose value is not a
    /// single OpCode is skipped, and a repeated name keeps the last one seen.
    /// </summary>
    private static Dictionary<string, OpCode> BuildOpCodeTable()
    {
        var table = new Dictionary<string, OpCode>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (field.GetValue(null) is OpCode opCode)
            {
                table[opCode.Name] = opCode;
            }
        }

        return table;
    }

    public static OpCode ResolveOpCode(string name) => OpCodesByName.TryGetValue(name, out var op)
        ? op
        : throw new InvalidOperationException("unknown opcode: " + name);

    /// <summary>
    /// Offset is only current after UpdateInstructionOffsets; an offset that falls inside a
    /// multi-byte instruction matches nothing and throws.
    /// </summary>
    private static Instruction At(MethodDef method, int offset) =>
        method.Body.Instructions.FirstOrDefault(i => i.Offset == offset)
        ?? throw new InvalidOperationException($"no instruction at IL_{offset:X4}");

    public static string SetConstant(AssemblySession session, uint token, int offset, JsonElement? value)
    {
        var method = session.RequireMethod(token);
        var ins = At(method, offset);
        switch (ins.OpCode.Code)
        {
            // Every ldc.i4 form is replaced rather than patched because the short forms encode
            // their value in the opcode itself; CreateLdcI4 picks the form that suits the new
            // value, so 5 gives ldc.i4.5 and 1000 gives ldc.i4.
            case Code.Ldc_I4:
            case Code.Ldc_I4_S:
            case Code.Ldc_I4_0: case Code.Ldc_I4_1: case Code.Ldc_I4_2: case Code.Ldc_I4_3:
            case Code.Ldc_I4_4: case Code.Ldc_I4_5: case Code.Ldc_I4_6: case Code.Ldc_I4_7:
            case Code.Ldc_I4_8: case Code.Ldc_I4_M1:
                Swap(method, ins, Instruction.CreateLdcI4(IntValue(value)));
                break;
            // Each of these opcodes has a single form, so the operand is overwritten in place; the
            // JSON value must be a number that fits the operand type, or the getter throws.
            case Code.Ldc_I8:
                ins.Operand = LongValue(value);
                break;
            case Code.Ldc_R4:
                ins.Operand = FloatValue(value);
                break;
            case Code.Ldc_R8:
                ins.Operand = DoubleValue(value);
                break;
            case Code.Ldstr:
                ins.Operand = StringValue(value);
                break;
            default:
                throw new InvalidOperationException($"instruction at IL_{offset:X4} ({ins.OpCode.Name}) does not carry a constant");
        }

        session.MarkDirty();
        method.Body.UpdateInstructionOffsets();
        // Nothing before the edited instruction changed, so the replacement starts at the same
        // offset and looking it up again finds the new instruction even if its size differs.
        return Describe(At(method, offset));
    }

    public static string ReplaceInstruction(AssemblySession session, uint token, int offset, string opcodeName, JsonElement? operand)
    {
        var method = session.RequireMethod(token);
        var old = At(method, offset);
        // If the new opcode branches to this same offset, Create binds it to the old instruction
        // and Swap then redirects it to the replacement, which leaves a branch to itself.
        Swap(method, old, Create(method, opcodeName, operand));
        session.MarkDirty();
        method.Body.UpdateInstructionOffsets();
        return Describe(At(method, offset));
    }

    public static string InsertInstruction(AssemblySession session, uint token, int beforeOffset, string opcodeName, JsonElement? operand)
    {
        var method = session.RequireMethod(token);
        var created = Create(method, opcodeName, operand);
        // A negative offset appends the instruction at the end of the body.
        if (beforeOffset < 0)
        {
            method.Body.Instructions.Add(created);
        }
        else
        {
            var anchor = At(method, beforeOffset);
            // Branches and handler bounds that named the anchor still name it, so control reaching
            // them now lands after the inserted instruction.
            method.Body.Instructions.Insert(method.Body.Instructions.IndexOf(anchor), created);
        }

        session.MarkDirty();
        method.Body.UpdateInstructionOffsets();
        return Describe(created);
    }

    public static string RemoveInstruction(AssemblySession session, uint token, int offset)
    {
        var method = session.RequireMethod(token);
        var ins = At(method, offset);
        // Described before removal so that the text carries the offset the instruction had.
        var described = Describe(ins);
        var index = method.Body.Instructions.IndexOf(ins);
        // Jumps, switch cases and handler bounds that targeted the removed instruction move on to
        // the one after it: Swap redirects them while that instruction briefly stands twice, and
        // the first of the two is then dropped. The last instruction has none after it.
        if (index + 1 < method.Body.Instructions.Count)
        {
            Swap(method, ins, method.Body.Instructions[index + 1]);
        }

        // Swap replaced the slot in place without shifting the list, so index still points at the
        // first of the two copies.
        method.Body.Instructions.RemoveAt(index);
        session.MarkDirty();
        method.Body.UpdateInstructionOffsets();
        return "removed " + described;
    }

    private static void Swap(MethodDef method, Instruction old, Instruction replacement)
    {
        // At has already found old in this list, so index is never -1 here.
        var index = method.Body.Instructions.IndexOf(old);
        method.Body.Instructions[index] = replacement;
        // Branch operands, switch tables and exception handler bounds that named the old
        // instruction are all redirected to the replacement.
        foreach (var instruction in method.Body.Instructions)
        {
            if (ReferenceEquals(instruction.Operand, old))
            {
                instruction.Operand = replacement;
            }
            else if (instruction.Operand is Instruction[] targets)
            {
                // Switch target arrays are edited in place, so the switch instruction keeps the
                // same array object.
                for (var i = 0; i < targets.Length; i++)
                {
                    if (ReferenceEquals(targets[i], old)) targets[i] = replacement;
                }
            }
        }

        foreach (var handler in method.Body.ExceptionHandlers)
        {
            if (handler.TryStart == old) handler.TryStart = replacement;
            if (handler.TryEnd == old) handler.TryEnd = replacement;
            if (handler.FilterStart == old) handler.FilterStart = replacement;
            if (handler.HandlerStart == old) handler.HandlerStart = replacement;
            if (handler.HandlerEnd == old) handler.HandlerEnd = replacement;
        }
    }

    private static Instruction Create(MethodDef method, string opcodeName, JsonElement? operand)
    {
        var opCode = ResolveOpCode(opcodeName);
        // An absent, undefined or JSON null operand counts as no operand, which is accepted only
        // for opcodes that take none.
        if (!HasValue(operand))
        {
            if (opCode.OperandType != OperandType.InlineNone)
            {
                throw new InvalidOperationException(opCode.Name + " requires an operand");
            }

            return Instruction.Create(opCode);
        }

        var value = operand!.Value;
        // An operand given to an opcode that takes none, or to a variable, switch or signature
        // opcode, reaches the default branch and throws.
        switch (opCode.OperandType)
        {
            case OperandType.InlineString:
                return Instruction.Create(opCode, value.GetString() ?? string.Empty);
            case OperandType.ShortInlineI:
                return Instruction.Create(opCode, (sbyte)value.GetInt32());
            case OperandType.InlineI:
                return Instruction.Create(opCode, value.GetInt32());
            case OperandType.InlineI8:
                return Instruction.Create(opCode, value.GetInt64());
            case OperandType.ShortInlineR:
                return Instruction.Create(opCode, value.GetSingle());
            case OperandType.InlineR:
                return Instruction.Create(opCode, value.GetDouble());
            case OperandType.ShortInlineBrTarget:
            case OperandType.InlineBrTarget:
                // The JSON number is an IL offset in the current layout and resolves to the
                // instruction found there, so the target must already exist.
                return Instruction.Create(opCode, At(method, value.GetInt32()));
            case OperandType.InlineField:
                return Instruction.Create(opCode, Find<FieldDef>(method, value.GetString()));
            case OperandType.InlineMethod:
                return Instruction.Create(opCode, Find<MethodDef>(method, value.GetString()));
            case OperandType.InlineType:
                return Instruction.Create(opCode, Find<TypeDef>(method, value.GetString()));
            case OperandType.InlineTok:
                // A token operand may name a type, a method or a field; the lookups run in that
                // order and the first match wins.
                var tokenName = value.GetString();
                var typeHit = TryFind<TypeDef>(method, tokenName);
                if (typeHit is not null)
                {
                    return Instruction.Create(opCode, typeHit);
                }

                var methodHit = TryFind<MethodDef>(method, tokenName);
                if (methodHit is not null)
                {
                    return Instruction.Create(opCode, methodHit);
                }

                var fieldHit = TryFind<FieldDef>(method, tokenName);
                if (fieldHit is not null)
                {
                    return Instruction.Create(opCode, fieldHit);
                }

                throw new InvalidOperationException("cannot resolve member reference: " + tokenName);
            default:
                throw new InvalidOperationException($"unsupported operand type for {opCode.Name}: {opCode.OperandType}");
        }
    }

    private static bool HasValue(JsonElement? value) =>
        value.HasValue && value.Value.ValueKind != JsonValueKind.Undefined && value.Value.ValueKind != JsonValueKind.Null;

    /// <summary>
    /// A missing or null value becomes an empty string, so ldstr can be set to empty text, while
    /// the numeric getters below throw instead.
    /// </summary>
    private static string StringValue(JsonElement? value) => HasValue(value) ? value!.Value.GetString() ?? string.Empty : string.Empty;

    private static int IntValue(JsonElement? value) => HasValue(value) ? value!.Value.GetInt32() : throw new InvalidOperationException("integer constant expected");

    private static long LongValue(JsonElement? value) => HasValue(value) ? value!.Value.GetInt64() : throw new InvalidOperationException("long constant expected");

    private static float FloatValue(JsonElement? value) => HasValue(value) ? value!.Value.GetSingle() : throw new InvalidOperationException("float constant expected");

    private static double DoubleValue(JsonElement? value) => HasValue(value) ? value!.Value.GetDouble() : throw new InvalidOperationException("double constant expected");

    private static T Find<T>(MethodDef method, string? fullName)
        where T : class, IMemberRef =>
        TryFind<T>(method, fullName) ?? throw new InvalidOperationException("cannot resolve member reference: " + fullName);

    /// <summary>
    /// Resolves a member in the module that owns the edited method; cross-assembly references
    /// are not resolved, so an unresolved name is reported before any write.
    /// </summary>
    private static T? TryFind<T>(MethodDef method, string? fullName)
        where T : class, IMemberRef
    {
        // A null or empty name resolves to nothing, so Find reports it as unresolved.
        if (string.IsNullOrEmpty(fullName))
        {
            return null;
        }

        // GetTypes visits every type in the module, nested ones included; a name must equal
        // dnlib's FullName exactly, and the first match in enumeration order is returned.
        foreach (var type in method.Module.GetTypes())
        {
            if (typeof(T) == typeof(TypeDef) && type.FullName == fullName)
            {
                return type as T;
            }

            if (typeof(T) == typeof(MethodDef))
            {
                foreach (var candidate in type.Methods)
                {
                    if (candidate.FullName == fullName)
                    {
                        return candidate as T;
                    }
                }
            }

            if (typeof(T) == typeof(FieldDef))
            {
                foreach (var candidate in type.Fields)
                {
                    if (candidate.FullName == fullName)
                    {
                        return candidate as T;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Formats the text as IL_ with the four-digit hex offset and the opcode name, then appends the
    /// operand's string form when there is one.
    /// </summary>
    private static string Describe(Instruction ins) =>
        $"IL_{ins.Offset:X4}: {ins.OpCode.Name}" + (ins.Operand is null ? string.Empty : " " + ins.Operand);
}
