/*
 * Changes the structure of the module that an AssemblySession holds: it adds fields, methods and
 * top-level types, and detaches members or types by token. Each add looks up its target with
 * RequireType, resolves type names through ResolveType and builds any body before it inserts the
 * new definition. It then passes the definition to Added, which gives it a row id, calls
 * StructureChanged and returns a line ending in the new token. Removals call NoteRowRemoved before
 * StructureChanged. The class's own checks throw InvalidOperationException, and the protocol tests
 * read that message as the error text.
 */
using System.Globalization;
using dnlib.DotNet;
using dnlib.DotNet.Emit;

namespace ILWorkbench.Helper;

/// <summary>
/// Structural editing through dnlib: add fields, methods and types, remove members and types.
/// Type names resolve to a corlib element type or to a type defined in the edited module; every
/// name is resolved before anything is changed.
/// </summary>
public static class StructureEditing
{
    /// <summary>
    /// Field types are full names that ResolveType accepts, such as "System.Int64" or
    /// "SampleLib.Banner", not C# keywords such as "long".
    /// </summary>
    public static string AddField(AssemblySession session, uint typeToken, string name, string fieldType, bool isStatic, bool isPublic)
    {
        var type = session.RequireType(typeToken);
        var signature = ResolveType(session.Module, fieldType);
        // A field that is not public becomes Private, not internal; Static is or-ed in only when
        // asked, since 0 adds no flag.
        var attributes = (isPublic ? FieldAttributes.Public : FieldAttributes.Private) | (isStatic ? FieldAttributes.Static : 0);
        var field = new FieldDefUser(name, new FieldSig(signature), attributes);
        type.Fields.Add(field);
        return Added("field", session, field);
    }

    public static string AddMethod(AssemblySession session, uint typeToken, string name, string returnType, IEnumerable<string> parameters, bool isStatic, bool isPublic, string bodyKind, string? constant)
    {
        var type = session.RequireType(typeToken);
        var returnSig = ResolveType(session.Module, returnType);
        // ToArray resolves every parameter now, so a bad name throws before the body is built or
        // the type is touched.
        var parameterSigs = parameters.Select(parameter => ResolveType(session.Module, parameter)).ToArray();
        var body = CreateBody(returnSig, bodyKind, constant);
        var signature = isStatic ? MethodSig.CreateStatic(returnSig, parameterSigs) : MethodSig.CreateInstance(returnSig, parameterSigs);
        // HideBySig is always set; an instance method gets no Static flag and its signature is
        // built with CreateInstance.
        var attributes = (isPublic ? MethodAttributes.Public : MethodAttributes.Private) | MethodAttributes.HideBySig | (isStatic ? MethodAttributes.Static : 0);
        var method = new MethodDefUser(name, signature, MethodImplAttributes.IL | MethodImplAttributes.Managed, attributes) { Body = body };
        type.Methods.Add(method);
        return Added("method", session, method);
    }

    /// <summary>
    /// Kind must be "class", "struct" or "interface", and the new type is always added at the top
    /// level of the module, never nested.
    /// </summary>
    public static string AddType(AssemblySession session, string @namespace, string name, string kind, string? baseType, bool isPublic)
    {
        var module = session.Module;
        var attributes = isPublic ? TypeAttributes.Public : TypeAttributes.NotPublic;
        // A class takes System.Object unless a base name is given, and that name must resolve. A
        // struct is sealed, sequential and based on System.ValueType. An interface is abstract
        // with no base type.
        var type = kind switch
        {
            "class" => new TypeDefUser(@namespace, name, baseType is null ? module.CorLibTypes.Object.TypeDefOrRef : ResolveType(module, baseType).ToTypeDefOrRef()) { Attributes = attributes | TypeAttributes.Class },
            "struct" => new TypeDefUser(@namespace, name, module.CorLibTypes.GetTypeRef("System", "ValueType")) { Attributes = attributes | TypeAttributes.Sealed | TypeAttributes.SequentialLayout },
            "interface" => new TypeDefUser(@namespace, name) { Attributes = attributes | TypeAttributes.Interface | TypeAttributes.Abstract },
            _ => throw new InvalidOperationException("unknown type kind: " + kind),
        };
        // Reached only after the switch succeeds, so an unknown kind or an unresolvable base
        // leaves the module unchanged.
        module.Types.Add(type);
        return Added("type", session, type);
    }

    /// <summary>
    /// Handles methods, fields, properties and events; if FindMember returns null, this throws with
    /// the token in AssemblySession.Token form.
    /// </summary>
    public static string RemoveMember(AssemblySession session, uint token)
    {
        var member = session.FindMember(token) ?? throw new InvalidOperationException("no member with token " + AssemblySession.Token(token));
        // Read before the member is detached from its type.
        var description = member.FullName;
        var type = member.DeclaringType;
        switch (member)
        {
            case MethodDef method: type.Methods.Remove(method); break;
            case FieldDef field: type.Fields.Remove(field); break;
            case PropertyDef property: type.Properties.Remove(property); break;
            case EventDef @event: type.Events.Remove(@event); break;
        }

        // The protocol tests expect the next save after a removal to report renumbered tokens,
        // which additions alone do not cause.
        session.NoteRowRemoved();
        session.StructureChanged();
        return "removed " + description;
    }

    /// <summary>
    /// RequireType throws for an unknown token, and a request on a type that was already removed
    /// gets that same error.
    /// </summary>
    public static string RemoveType(AssemblySession session, uint token)
    {
        var type = session.RequireType(token);
        var description = type.FullName;
        // A nested type is detached from its enclosing type, and a top-level type from the
        // module's list.
        if (type.DeclaringType is { } owner)
            owner.NestedTypes.Remove(type);
        else
            session.Module.Types.Remove(type);

        session.NoteRowRemoved();
        session.StructureChanged();
        return "removed type " + description;
    }

    /// <summary>
    /// Gives the new definition its own row id at once, so its token is unique and usable by the
    /// next request before any save.
    /// </summary>
    private static string Added(string kind, AssemblySession session, IMemberDef definition)
    {
        session.Module.UpdateRowId(definition);
        session.StructureChanged();
        // The token at the end lets a client pick up the new definition from the reply text.
        return $"added {kind} {definition.FullName} {AssemblySession.Token(definition.MDToken.Raw)}";
    }

    /// <summary>
    /// InitLocals is what makes the "default" local start zeroed. For a System.Double return this
    /// gives ldloc of a new double local followed by ret, which returns 0.0; a void return gives a
    /// bare ret.
    /// </summary>
    private static CilBody CreateBody(TypeSig returnType, string bodyKind, string? constant)
    {
        var body = new CilBody { InitLocals = true };
        switch (bodyKind)
        {
            case "default":
                // A zero-initialised local yields the default value of any return type.
                if (returnType.ElementType != ElementType.Void)
                    body.Instructions.Add(Instruction.Create(OpCodes.Ldloc, body.Variables.Add(new Local(returnType))));
                break;
            case "constant":
                // For a System.String return with "forty-two", the body is ldstr "forty-two"
                // followed by ret.
                body.Instructions.Add(LoadConstant(returnType, constant ?? throw new InvalidOperationException("missing constant")));
                break;
            default:
                throw new InvalidOperationException("unknown body kind: " + bodyKind);
        }

        body.Instructions.Add(Instruction.Create(OpCodes.Ret));
        return body;
    }

    /// <summary>
    /// Covers string, bool, the signed and small integer types, long, float and double; any other
    /// return type, such as char, uint or ulong, throws. Numbers are parsed with the invariant
    /// culture, so "1.5" reads the same on any machine. Text that cannot be parsed throws the
    /// parser's FormatException.
    /// </summary>
    private static Instruction LoadConstant(TypeSig returnType, string constant) => returnType.ElementType switch
    {
        ElementType.String => Instruction.Create(OpCodes.Ldstr, constant),
        ElementType.Boolean => Instruction.CreateLdcI4(bool.Parse(constant) ? 1 : 0),
        ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4 => Instruction.CreateLdcI4(int.Parse(constant, CultureInfo.InvariantCulture)),
        ElementType.I8 => Instruction.Create(OpCodes.Ldc_I8, long.Parse(constant, CultureInfo.InvariantCulture)),
        ElementType.R4 => Instruction.Create(OpCodes.Ldc_R4, float.Parse(constant, CultureInfo.InvariantCulture)),
        ElementType.R8 => Instruction.Create(OpCodes.Ldc_R8, double.Parse(constant, CultureInfo.InvariantCulture)),
        _ => throw new InvalidOperationException("no constant body for return type " + returnType.FullName),
    };

    /// <summary>
    /// Names must match full names exactly, case included: first the corlib types listed here, such
    /// as "System.Int32", then each type that GetTypes yields from this module. For example
    /// "No.Such" gives "cannot resolve type: No.Such".
    /// </summary>
    private static TypeSig ResolveType(ModuleDef module, string name)
    {
        var corLib = module.CorLibTypes;
        var elementTypes = new TypeSig[]
        {
            corLib.Void, corLib.Boolean, corLib.Char, corLib.SByte, corLib.Byte, corLib.Int16, corLib.UInt16, corLib.Int32, corLib.UInt32,
            corLib.Int64, corLib.UInt64, corLib.Single, corLib.Double, corLib.String, corLib.IntPtr, corLib.UIntPtr, corLib.Object,
        };
        return elementTypes.FirstOrDefault(sig => sig.FullName == name)
            ?? module.GetTypes().FirstOrDefault(type => type.FullName == name)?.ToTypeSig()
            ?? throw new InvalidOperationException("cannot resolve type: " + name);
    }
}
