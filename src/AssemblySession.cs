using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.Json.Nodes;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using dnlib.DotNet.MD;
using dnlib.DotNet.Writer;
using ICSharpCode.Decompiler;
using ICSharpCode.Decompiler.CSharp;

namespace ILWorkbench.Helper;

/// <summary>
/// Owns the main module and every referenced module it loads; Dispose releases them along with the
/// preview file.
/// </summary>
public sealed class AssemblySession : IDisposable
{
    private readonly DecompilerSettings _settings = new()
    {
        ThrowOnAssemblyResolveErrors = false,
    };
    /// <summary>
    /// Maps a raw metadata token to a method, field, property or event of the main module and is
    /// rebuilt by Index. Members of the global module type are never added, so GetIl, RequireMethod
    /// and FindMember reject their tokens.
    /// </summary>
    private readonly Dictionary<uint, IMemberDef> _members = new();
    /// <summary>
    /// Maps a raw token to a TypeDef for every non-global type, nested ones included, because
    /// GetTypes walks nested types too.
    /// </summary>
    private readonly Dictionary<uint, TypeDef> _types = new();
    /// <summary>
    /// Loaded referenced assemblies, keyed by their position in the name-sorted AssemblyRef list.
    /// This is the same index the tree nodes carry as "ref". Entries are added on first use and
    /// kept until Dispose.
    /// </summary>
    private readonly Dictionary<int, ReferencedModule> _referenced = new();
    /// <summary>
    /// Maps an assembly simple name, compared case-insensitively, to the file found for it. A
    /// stored null records a search that found nothing, so a missing assembly is not searched for
    /// again.
    /// </summary>
    private readonly Dictionary<string, string?> _referenceSearchCache = new(StringComparer.OrdinalIgnoreCase);

    private ModuleDefMD _module;
    private CSharpDecompiler _decompiler;
    /// <summary>
    /// Path of the temp file written by RefreshPreviewIfNeeded, or null when no preview exists.
    /// </summary>
    private string? _previewPath;
    /// <summary>
    /// Set through NoteRowRemoved. While it is true, the next Save stops preserving row IDs, so
    /// tokens may be renumbered.
    /// </summary>
    private bool _rowRemoved;
    private volatile CancellationTokenSource? _currentWork;

    public string SourcePath { get; private set; }
    /// <summary>
    /// Set by MarkDirty or StructureChanged, and cleared only by Reload and Save.
    /// </summary>
    public bool Dirty { get; private set; }

    public AssemblySession(string path)
    {
        // Normalized to an absolute path so the existence check, the load and later saves all
        // refer to the same file.
        SourcePath = Path.GetFullPath(path);
        if (!File.Exists(SourcePath))
            throw new FileNotFoundException("assembly not found: " + SourcePath);
        _module = ModuleDefMD.Load(SourcePath);
        _decompiler = CreateDecompiler(SourcePath);
        // Index runs last because it walks the module that was just loaded.
        Index();
    }

    /// <summary>
    /// Clears both maps and refills them from the current module. It is called on construction, on
    /// Reload and on StructureChanged, so the maps never hold objects from a disposed module. If a
    /// token appeared twice, the later entry would win.
    /// </summary>
    private void Index()
    {
        _members.Clear();
        _types.Clear();
        foreach (var t in _module.GetTypes())
        {
            if (t.IsGlobalModuleType) continue;
            _types[t.MDToken.Raw] = t;
            foreach (var m in t.Methods) _members[m.MDToken.Raw] = m;
            foreach (var f in t.Fields) _members[f.MDToken.Raw] = f;
            foreach (var p in t.Properties) _members[p.MDToken.Raw] = p;
            foreach (var e in t.Events) _members[e.MDToken.Raw] = e;
        }
    }

    /// <summary>
    /// Discards all in-memory edits and reopens the file at SourcePath. The old module is disposed
    /// first, so a TypeDef or MethodDef a caller kept from before no longer belongs to this
    /// session. Referenced modules and the reference search cache are left as they are.
    /// </summary>
    public void Reload()
    {
        _module.Dispose();
        _module = ModuleDefMD.Load(SourcePath);
        _decompiler = CreateDecompiler(SourcePath);
        DeletePreview();
        Dirty = false;
        Index();
    }

    private void RefreshPreviewIfNeeded()
    {
        if (!Dirty) return;
        DeletePreview();
        var preview = Path.Combine(Path.GetTempPath(), $"ilworkbench-preview-{Environment.ProcessId}.dll");
        WriteModule(preview, preserveRids: true);
        _previewPath = preview;
        _decompiler = CreateDecompiler(preview);
    }

    private CSharpDecompiler CreateDecompiler(string assemblyPath)
    {
        var resolver = new ICSharpCode.Decompiler.Metadata.UniversalAssemblyResolver(SourcePath, false, null, null);
        return new CSharpDecompiler(assemblyPath, resolver, _settings);
    }

    /// <summary>
    /// Deletion failures are ignored, and the path is cleared either way so the same file isn't
    /// tried again.
    /// </summary>
    private void DeletePreview()
    {
        if (_previewPath == null) return;
        try { File.Delete(_previewPath); } catch { }
        _previewPath = null;
    }

    public JsonObject BuildTree()
    {
        var asm = new JsonObject { ["kind"] = "assembly" };
        asm["name"] = _module.Assembly?.Name?.String ?? Path.GetFileName(SourcePath);
        asm["detail"] = AssemblyDetail();
        asm["path"] = SourcePath;
        asm["token"] = null;
        asm["children"] = new JsonArray(ModuleNode());
        return asm;
    }

    /// <summary>
    /// The four metadata groups come first and are sent with empty children and only a count; their
    /// contents are requested later through GroupChildren with the same group keys. The "pe" group
    /// has a null count. Namespace nodes for the module's own types follow and are built in full.
    /// </summary>
    private JsonObject ModuleNode()
    {
        var moduleChildren = new JsonArray(
            MetadataGroupNode("pe", null),
            MetadataGroupNode("typerefs", _module.GetTypeRefs().Count()),
            MetadataGroupNode("references", _module.GetAssemblyRefs().Count()),
            MetadataGroupNode("resources", _module.Resources.Count));

        foreach (var child in TypeGroupNodes(_module, null))
            moduleChildren.Add(child);

        return new JsonObject
        {
            ["kind"] = "module",
            ["name"] = Path.GetFileName(SourcePath),
            ["detail"] = _module.Name?.String ?? "module",
            ["token"] = null,
            ["children"] = moduleChildren,
        };
    }

    /// <summary>
    /// Both name and group equal the key, and nameKey prefixes it with "group.", e.g.
    /// "group.typerefs".
    /// </summary>
    private static JsonObject MetadataGroupNode(string group, int? count) => new()
    {
        ["kind"] = "group",
        ["group"] = group,
        ["name"] = group,
        ["nameKey"] = "group." + group,
        ["count"] = count,
        ["token"] = null,
        ["children"] = new JsonArray(),
    };

    /// <summary>
    /// Groups top-level types by namespace. A global-namespace node named "{}" is always emitted
    /// first, even with zero types, followed by one node per non-empty namespace. Namespace and
    /// type names are both sorted case-insensitively, and nested types appear under their declaring
    /// type through TypeNode. referenceIndex is null for the main module and the reference position
    /// otherwise, and it is stamped as "ref" on every node.
    /// </summary>
    private static IEnumerable<JsonNode> TypeGroupNodes(ModuleDef module, int? referenceIndex)
    {
        var nodes = new List<JsonNode>();
        var topTypes = module.GetTypes().Where(t => !t.IsGlobalModuleType && !t.IsNested).ToList();
        var namespaceChildren = topTypes.Where(t => string.IsNullOrEmpty(t.Namespace?.String))
            .OrderBy(t => t.Name.String, StringComparer.OrdinalIgnoreCase)
            .Select(t => TypeNode(t, referenceIndex))
            .ToList();
        nodes.Add(new JsonObject
        {
            ["kind"] = "namespace",
            ["name"] = "{}",
            ["nameKey"] = "namespace.global",
            ["typeCount"] = namespaceChildren.Count,
            ["token"] = null,
            ["ref"] = referenceIndex,
            ["children"] = new JsonArray(namespaceChildren.ToArray()),
        });
        foreach (var group in topTypes.Where(t => !string.IsNullOrEmpty(t.Namespace?.String))
            .GroupBy(t => t.Namespace.String)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var children = new JsonArray();
            foreach (var t in group.OrderBy(t => t.Name.String, StringComparer.OrdinalIgnoreCase))
                children.Add(TypeNode(t, referenceIndex));
            nodes.Add(new JsonObject
            {
                ["kind"] = "namespace",
                ["name"] = group.Key,
                ["typeCount"] = children.Count,
                ["token"] = null,
                ["ref"] = referenceIndex,
                ["children"] = children,
            });
        }
        return nodes;
    }

    /// <summary>
    /// The position i counts in case-insensitive display-name order. TypeRefReport sorts the same
    /// way, so a node's "index" selects the same type reference there; changing either sort breaks
    /// that pairing.
    /// </summary>
    private JsonArray TypeRefNodes()
    {
        var arr = new JsonArray();
        var i = 0;
        foreach (var t in _module.GetTypeRefs().OrderBy(t => DisplayTypeRefName(t), StringComparer.OrdinalIgnoreCase))
            arr.Add(new JsonObject
            {
                ["kind"] = "typeref",
                ["group"] = "typerefs",
                ["index"] = i++,
                ["name"] = DisplayTypeRefName(t),
                ["detail"] = t.FullName,
                ["token"] = "0x" + t.MDToken.Raw.ToString("X8"),
                ["tokenLabel"] = t.MDToken.Raw.ToString("X8"),
            });
        return arr;
    }

    /// <summary>
    /// Turns a generic arity suffix into placeholder type parameters: "List`1" becomes
    /// "List&lt;T&gt;" and "Dictionary`2" becomes "Dictionary&lt;T1, T2&gt;". A name is returned
    /// unchanged if it has no backtick, a leading or trailing backtick, or a suffix that is not a
    /// positive integer, such as "Foo`x".
    /// </summary>
    private static string DisplayTypeRefName(TypeRef typeRef)
    {
        var name = typeRef.Name?.String ?? "?";
        var tick = name.LastIndexOf('`');
        if (tick <= 0 || tick == name.Length - 1) return name;
        if (!int.TryParse(name[(tick + 1)..], out var arity) || arity <= 0) return name;
        var baseName = name[..tick];
        var args = arity == 1 ? "T" : string.Join(", ", Enumerable.Range(1, arity).Select(i => "T" + i));
        return baseName + "<" + args + ">";
    }

    /// <summary>
    /// Each node's index is its position in PeItems' order, which PeItemReport walks the same way.
    /// nameIndex and nameSuffix are added only for the repeated section and stream items, carrying
    /// their ordinal and their section or stream name.
    /// </summary>
    private JsonArray PeItemNodes()
    {
        var arr = new JsonArray();
        var i = 0;
        foreach (var item in PeItems())
        {
            var node = new JsonObject
            {
                ["kind"] = "peitem",
                ["group"] = "pe",
                ["index"] = i++,
                ["name"] = item.NameKey,
                ["nameKey"] = item.NameKey,
                ["detail"] = item.Detail,
                ["token"] = null,
            };
            if (item.NameIndex.HasValue)
            {
                node["nameIndex"] = item.NameIndex;
                node["nameSuffix"] = item.NameSuffix;
            }
            arr.Add(node);
        }
        return arr;
    }

    private sealed record PeItem(string NameKey, string Detail, int? NameIndex = null, string? NameSuffix = null);

    /// <summary>
    /// Items are added in this order: DOS header, file header, optional header, one item per
    /// section, CLR header, metadata signature, storage header, one item per stream. PeItemReport
    /// counts indexes in exactly this order, so an item must be added or removed in both places.
    /// Magic 0x20b marks a PE32+ optional header; any other value is labelled 32-bit.
    /// </summary>
    private List<PeItem> PeItems()
    {
        var items = new List<PeItem>();
        var dosHeader = _module.Metadata.PEImage.ImageDosHeader;
        var fileHeader = _module.Metadata.PEImage.ImageNTHeaders.FileHeader;
        var optionalHeader = _module.Metadata.PEImage.ImageNTHeaders.OptionalHeader;
        var sections = _module.Metadata.PEImage.ImageSectionHeaders;
        var streams = _module.Metadata.MetadataHeader.StreamHeaders;
        var magic = optionalHeader.Magic;

        items.Add(new PeItem("peitem.dos", $"NTHeadersOffset 0x{dosHeader.NTHeadersOffset:X8}"));
        items.Add(new PeItem("peitem.file", $"{fileHeader.Machine} · {fileHeader.NumberOfSections} sections"));
        items.Add(new PeItem(magic == 0x20b ? "peitem.optional64" : "peitem.optional32", $"EntryPoint 0x{(uint)optionalHeader.AddressOfEntryPoint:X8}"));
        var sectionIndex = 0;
        foreach (var section in sections)
            items.Add(new PeItem("peitem.section", $"VirtualSize {section.VirtualSize:N0}", sectionIndex++, section.DisplayName));
        items.Add(new PeItem("peitem.cor20", Cor20Summary()));
        items.Add(new PeItem("peitem.signature", $"0x{_module.Metadata.MetadataHeader.Signature:X8} · {_module.Metadata.MetadataHeader.VersionString}"));
        items.Add(new PeItem("peitem.storageHeader", $"{streams.Count} streams"));
        var streamIndex = 0;
        foreach (var stream in streams)
            items.Add(new PeItem("peitem.stream", $"{stream.StreamSize:N0} bytes @ 0x{stream.Offset:X8}", streamIndex++, stream.Name));
        return items;
    }

    /// <summary>
    /// Reads the CLR header from the file on disk with System.Reflection.Metadata rather than from
    /// the dnlib image, so it reflects the last saved file. Any read error becomes the returned
    /// text instead of an exception.
    /// </summary>
    private string Cor20Summary()
    {
        try
        {
            using var fs = File.OpenRead(SourcePath);
            using var reader = new PEReader(fs);
            var cor20 = reader.PEHeaders.CorHeader;
            return cor20 is null ? "(无 CLR 头)"
                : $"{cor20.Flags} · 运行时 {cor20.MajorRuntimeVersion}.{cor20.MinorRuntimeVersion}";
        }
        catch (Exception ex)
        {
            return "读取失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Walks the same sequence as PeItems, bumping current once per item and returning the first
    /// match. With 3 sections and 5 streams, index 0 is the DOS header, 1 the file header, 2 the
    /// optional header and 3–5 the sections. Index 6 is the CLR header (delegated to PeReport), 7
    /// the storage signature, 8 the storage header and 9–13 the streams. Any other index, including
    /// 14 or a negative one, falls through to the full PeReport.
    /// </summary>
    private string PeItemReport(int index)
    {
        var dosHeader = _module.Metadata.PEImage.ImageDosHeader;
        var fileHeader = _module.Metadata.PEImage.ImageNTHeaders.FileHeader;
        var optionalHeader = _module.Metadata.PEImage.ImageNTHeaders.OptionalHeader;
        var metadata = _module.Metadata;
        var metadataHeader = metadata.MetadataHeader;
        var sections = _module.Metadata.PEImage.ImageSectionHeaders;
        var streams = metadataHeader.StreamHeaders;
        var builder = new StringBuilder();
        void Section(string title) => builder.AppendLine("== " + title + " ==");

        var current = 0;
        if (index == current++)
        {
            Section("DOS 头");
            builder.AppendLine($"NT 头偏移 : 0x{dosHeader.NTHeadersOffset:X8}");
            return builder.ToString();
        }
        if (index == current++)
        {
            Section("文件头 (IMAGE_FILE_HEADER)");
            builder.AppendLine($"机器            : {fileHeader.Machine}");
            builder.AppendLine($"节数            : {fileHeader.NumberOfSections}");
            var timestamp = fileHeader.TimeDateStamp;
            // TimeDateStamp is read as seconds since the Unix epoch and shown in local time next
            // to its raw hex value.
            builder.AppendLine($"时间戳          : 0x{timestamp:X8} ({DateTimeOffset.FromUnixTimeSeconds(timestamp).ToLocalTime():yyyy-MM-dd HH:mm:ss})");
            builder.AppendLine($"符号表指针      : 0x{fileHeader.PointerToSymbolTable:X8}");
            builder.AppendLine($"符号数          : {fileHeader.NumberOfSymbols}");
            builder.AppendLine($"可选头大小      : {fileHeader.SizeOfOptionalHeader}");
            builder.AppendLine($"特性            : {fileHeader.Characteristics}");
            return builder.ToString();
        }
        if (index == current++)
        {
            var magic = optionalHeader.Magic;
            Section("可选头 (" + (magic == 0x20b ? "PE32+" : "PE32") + ")");
            builder.AppendLine($"魔术值            : 0x{magic:X4}");
            builder.AppendLine($"链接器版本        : {optionalHeader.MajorLinkerVersion}.{optionalHeader.MinorLinkerVersion}");
            builder.AppendLine($"代码大小          : {optionalHeader.SizeOfCode:N0}");
            builder.AppendLine($"已初始化数据大小  : {optionalHeader.SizeOfInitializedData:N0}");
            builder.AppendLine($"未初始化数据大小  : {optionalHeader.SizeOfUninitializedData:N0}");
            builder.AppendLine($"入口点            : 0x{(uint)optionalHeader.AddressOfEntryPoint:X8}");
            builder.AppendLine($"代码基址          : 0x{(uint)optionalHeader.BaseOfCode:X8}");
            builder.AppendLine($"映像基址          : 0x{optionalHeader.ImageBase:X}");
            builder.AppendLine($"节对齐            : 0x{optionalHeader.SectionAlignment:X}");
            builder.AppendLine($"文件对齐          : 0x{optionalHeader.FileAlignment:X}");
            builder.AppendLine($"操作系统版本      : {optionalHeader.MajorOperatingSystemVersion}.{optionalHeader.MinorOperatingSystemVersion}");
            builder.AppendLine($"子系统版本        : {optionalHeader.MajorSubsystemVersion}.{optionalHeader.MinorSubsystemVersion}");
            builder.AppendLine($"映像大小          : {optionalHeader.SizeOfImage:N0}");
            builder.AppendLine($"头大小            : {optionalHeader.SizeOfHeaders:N0}");
            builder.AppendLine($"校验和            : 0x{optionalHeader.CheckSum:X8}");
            return builder.ToString();
        }
        foreach (var section in sections)
        {
            if (index == current++)
            {
                Section("节: " + section.DisplayName);
                builder.AppendLine($"虚拟大小        : {section.VirtualSize:N0}");
                builder.AppendLine($"虚拟地址        : 0x{(uint)section.VirtualAddress:X8}");
                builder.AppendLine($"原始数据大小    : {section.SizeOfRawData:N0}");
                builder.AppendLine($"原始数据指针    : 0x{section.PointerToRawData:X8}");
                builder.AppendLine($"重定位指针      : 0x{section.PointerToRelocations:X8}");
                builder.AppendLine($"重定位数        : {section.NumberOfRelocations}");
                builder.AppendLine($"行号指针        : 0x{section.PointerToLinenumbers:X8}");
                builder.AppendLine($"行号数          : {section.NumberOfLinenumbers}");
                builder.AppendLine($"特性            : 0x{section.Characteristics:X8}");
                return builder.ToString();
            }
        }
        if (index == current++) return PeReport();
        if (index == current++)
        {
            Section("存储签名 (STORAGESIGNATURE)");
            builder.AppendLine($"签名        : 0x{metadataHeader.Signature:X8}");
            builder.AppendLine($"主版本      : {metadataHeader.MajorVersion}");
            builder.AppendLine($"次版本      : {metadataHeader.MinorVersion}");
            builder.AppendLine($"保留        : 0x{metadataHeader.Reserved1:X8}");
            builder.AppendLine($"版本字符串  : {metadataHeader.VersionString}");
            builder.AppendLine($"长度        : {metadataHeader.StringLength}");
            return builder.ToString();
        }
        if (index == current++)
        {
            Section("存储标题 (STORAGEHEADER)");
            builder.AppendLine($"标志        : {metadataHeader.Flags}");
            builder.AppendLine($"保留        : 0x{metadataHeader.Reserved2:X8}");
            builder.AppendLine($"流数量      : {metadataHeader.Streams}");
            builder.AppendLine($"位置        : 0x{(uint)metadataHeader.StorageHeaderOffset:X8}");
            return builder.ToString();
        }
        foreach (var stream in streams)
        {
            if (index == current++)
            {
                Section("存储流: " + stream.Name);
                builder.AppendLine($"名称        : {stream.Name}");
                builder.AppendLine($"偏移        : 0x{stream.Offset:X8}");
                builder.AppendLine($"大小        : {stream.StreamSize:N0} 字节");
                // "#~" and "#-" are the compressed and uncompressed metadata table streams, so
                // they get per-table row counts. Heap streams instead show the parsed stream
                // length, found by matching the stream name.
                if (string.Equals(stream.Name, "#~", StringComparison.Ordinal) || string.Equals(stream.Name, "#-", StringComparison.Ordinal))
                {
                    builder.AppendLine();
                    builder.AppendLine("== 表行数 ==");
                    AppendTableRowCounts(builder);
                }
                else
                {
                    var parsed = metadata.AllStreams.FirstOrDefault(x => x.Name == stream.Name);
                    if (parsed is not null) builder.AppendLine($"堆长度      : {parsed.StreamLength:N0} 字节");
                }
                return builder.ToString();
            }
        }
        return PeReport();
    }

    public JsonObject AssemblyInfoReport()
    {
        var builder = new StringBuilder();
        var asm = _module.Assembly;
        builder.AppendLine("// " + SourcePath);
        if (asm is not null)
        {
            var id = new StringBuilder(asm.Name?.String ?? "?");
            id.Append(", Version=").Append(asm.Version);
            id.Append(", Culture=").Append(string.IsNullOrEmpty(asm.Culture?.String) ? "neutral" : asm.Culture!.String);
            var key = asm.PublicKeyToken?.Data;
            // Shows the 8-byte public key token in hex when there is one, otherwise "null".
            id.Append(", PublicKeyToken=").Append(key is not null && key.Length > 0
                ? Convert.ToHexString(key).ToLowerInvariant() : "null");
            builder.AppendLine("// " + id);
        }
        builder.AppendLine("// 全局类型: " + (_module.GlobalType?.Name?.String ?? "<Module>"));
        builder.AppendLine("// 架构: " + _module.Metadata.PEImage.ImageNTHeaders.FileHeader.Machine);
        // TargetFrameworkAttribute is looked up on the assembly when there is a manifest, and on
        // the module otherwise.
        var owner = (IHasCustomAttribute?)asm ?? _module;
        var runtime = TargetFramework(owner);
        if (runtime is not null) builder.AppendLine("// 运行库: " + runtime);
        var stamp = _module.Metadata.PEImage.ImageNTHeaders.FileHeader.TimeDateStamp;
        builder.AppendLine($"// 时间戳: {stamp:X8} ({DateTimeOffset.FromUnixTimeSeconds(stamp).ToLocalTime():yyyy/MM/dd HH:mm:ss})");
        builder.AppendLine();
        try
        {
            builder.Append(_decompiler.DecompileModuleAndAssemblyAttributesToString());
        }
        catch (Exception ex) { builder.AppendLine("// 程序集属性反编译失败: " + ex.Message); }
        return new JsonObject { ["text"] = builder.ToString(), ["language"] = "C#" };
    }

    /// <summary>
    /// Every reference is resolved to a file here, so the first expansion of this group may search
    /// the disk once per reference name; the results are cached. Only resolved references are
    /// marked expandable. The index is the same name-sorted position that LoadReference and
    /// AssemblyRefReport use.
    /// </summary>
    private JsonArray AssemblyRefNodes()
    {
        var arr = new JsonArray();
        var i = 0;
        foreach (var r in _module.GetAssemblyRefs().OrderBy(r => r.Name?.String, StringComparer.OrdinalIgnoreCase))
        {
            var resolved = ResolveReference(r);
            arr.Add(new JsonObject
            {
                ["kind"] = "assemblyref",
                ["group"] = "references",
                ["index"] = i++,
                ["name"] = r.Name?.String ?? "?",
                ["detail"] = AssemblyRefDetail(r) + (resolved is not null ? " · 已解析" : " · 未找到文件"),
                ["path"] = resolved,
                ["expandable"] = resolved is not null,
                ["token"] = null,
            });
        }
        return arr;
    }

    private static string AssemblyRefDetail(AssemblyRef reference)
    {
        var parts = new List<string>();
        if (reference.Version is not null) parts.Add(reference.Version.ToString());
        if (!string.IsNullOrEmpty(reference.Culture?.String)) parts.Add(reference.Culture.String);
        var key = reference.PublicKeyOrToken?.Data;
        if (key is not null && key.Length > 0) parts.Add(Convert.ToHexString(key).ToLowerInvariant());
        return string.Join(" · ", parts);
    }

    private JsonArray ResourceNodes()
    {
        var arr = new JsonArray();
        var i = 0;
        // Uses the same sort as ResourceReport, so "index" picks the matching resource there.
        foreach (var r in _module.Resources.OrderBy(r => r.Name?.String, StringComparer.OrdinalIgnoreCase))
            arr.Add(new JsonObject
            {
                ["kind"] = "resource",
                ["group"] = "resources",
                ["index"] = i++,
                ["name"] = r.Name?.String ?? "?",
                ["detail"] = ResourceDetail(r),
                ["token"] = null,
            });
        return arr;
    }

    /// <summary>
    /// Embedded resources report their byte length, and linked resources name the assembly or file
    /// they point to. Any other resource type shows only its visibility.
    /// </summary>
    private static string ResourceDetail(Resource resource)
    {
        var visibility = resource.Attributes.HasFlag(ManifestResourceAttributes.Public) ? "public" : "private";
        return resource switch
        {
            EmbeddedResource r => $"{r.CreateReader().Length} 字节 · {visibility}",
            AssemblyLinkedResource r => "assembly 链接 · " + r.Assembly?.Name?.String + " · " + visibility,
            LinkedResource r => "文件链接 · " + r.File?.Name?.String + " · " + visibility,
            _ => visibility,
        };
    }

    /// <summary>
    /// Returns a one-line machine, section count and CLR flags summary read from the file on disk;
    /// read errors are returned as text.
    /// </summary>
    private string PeSummary()
    {
        try
        {
            using var fs = File.OpenRead(SourcePath);
            using var pe = new PEReader(fs);
            var headers = pe.PEHeaders;
            var machine = headers.CoffHeader.Machine.ToString();
            var sections = headers.SectionHeaders.Length;
            var clr = headers.CorHeader?.Flags.ToString() ?? "no CLR header";
            return $"{machine} · {sections} 节 · {clr}";
        }
        catch (Exception ex) { return "PE 读取失败: " + ex.Message; }
    }

    /// <summary>
    /// Unknown group names yield an empty child list rather than an error, unlike MetadataReport.
    /// </summary>
    public JsonObject GroupChildren(string group)
    {
        var children = group switch
        {
            "pe" => PeItemNodes(),
            "typerefs" => TypeRefNodes(),
            "references" => AssemblyRefNodes(),
            "resources" => ResourceNodes(),
            "types" => new JsonArray(TypeGroupNodes(_module, null).ToArray()),
            _ => new JsonArray(),
        };
        return new JsonObject { ["group"] = group, ["children"] = children };
    }

    // ---- referenced assemblies (full browse + decompile + IL) ---------------

    private string? ResolveReference(AssemblyRef reference)
    {
        // Looks for a file by simple name: first in the opened assembly's folder and up to three
        // levels below it, then under two fixed shared-framework roots if they exist. The
        // reference's version is not compared, so the first file with a matching name wins. Both
        // hits and misses are cached.
        var name = reference.Name?.String;
        if (string.IsNullOrEmpty(name)) return null;
        if (_referenceSearchCache.TryGetValue(name, out var cached)) return cached;
        var dir = Path.GetDirectoryName(SourcePath) ?? ".";
        var found = SearchDirectory(dir, name, depth: 3);
        if (found is null)
        {
            // fall back to the shared .NET install
            foreach (var root in new[] { "/usr/local/share/dotnet/shared", "/usr/local/share/dotnet/packs" })
            {
                if (!Directory.Exists(root)) continue;
                found = SearchDirectory(root, name, depth: 3);
                if (found is not null) break;
            }
        }
        _referenceSearchCache[name] = found;
        return found;
    }

    /// <summary>
    /// Breadth-first search, so a shallower match beats a deeper one, and in each directory the
    /// .dll name is checked before the .exe. Directories at the depth limit are checked but not
    /// expanded, and hidden directories (leading dot) are skipped. At most 400 directories are
    /// visited, and unreadable directories are skipped silently.
    /// </summary>
    private static string? SearchDirectory(string root, string name, int depth)
    {
        var want = new[] { name + ".dll", name + ".exe" };
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((root, 0));
        var visited = 0;
        while (queue.Count > 0)
        {
            var (dir, d) = queue.Dequeue();
            // The counter rises before the file checks, so the 401st dequeued directory ends the
            // search with null even if it holds the file.
            if (++visited > 400) break;
            foreach (var file in want)
            {
                var candidate = Path.Combine(dir, file);
                if (File.Exists(candidate)) return candidate;
            }
            if (d >= depth) continue;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var leaf = Path.GetFileName(sub);
                    if (leaf.StartsWith(".", StringComparison.Ordinal)) continue;
                    queue.Enqueue((sub, d + 1));
                }
            }
            catch (Exception) { /* permission / transient */ }
        }
        return null;
    }

    /// <summary>
    /// Throws for an index outside the sorted AssemblyRef list or for a reference with no file on
    /// disk. Neither case is cached, so a later call retries. A successful load is cached for the
    /// session's lifetime and also builds the token-to-method map that GetIlReferenced uses.
    /// </summary>
    private ReferencedModule LoadReference(int index)
    {
        if (_referenced.TryGetValue(index, out var cached)) return cached;
        // Must use the same case-insensitive name order as AssemblyRefNodes, or an index from the
        // tree would load a different assembly.
        var refs = _module.GetAssemblyRefs().OrderBy(r => r.Name?.String, StringComparer.OrdinalIgnoreCase).ToList();
        if (index < 0 || index >= refs.Count) throw new InvalidOperationException("程序集引用序号越界");
        var reference = refs[index];
        var path = ResolveReference(reference);
        if (path is null) throw new InvalidOperationException("找不到 " + reference.Name?.String + ".dll（已查找程序集同级目录、dllresolve、DLLAPP、lib）");
        var module = ModuleDefMD.Load(path);
        var methods = new Dictionary<uint, MethodDef>();
        foreach (var t in module.GetTypes()) foreach (var m in t.Methods) methods[m.MDToken.Raw] = m;
        var loaded = new ReferencedModule { Path = path, Module = module, Decompiler = CreateDecompiler(path), Methods = methods };
        _referenced[index] = loaded;
        return loaded;
    }

    public JsonObject ReferencedChildren(int index)
    {
        var loaded = LoadReference(index);
        var arr = new JsonArray(TypeGroupNodes(loaded.Module, index).ToArray());
        return new JsonObject { ["name"] = loaded.Module.Assembly?.Name?.String ?? Path.GetFileName(loaded.Path), ["path"] = loaded.Path, ["children"] = arr };
    }

    public JsonObject DecompileReferenced(int index, uint token)
    {
        var loaded = LoadReference(index);
        // The high byte of a raw token selects the metadata table and the low three bytes the row;
        // e.g. 0x02000003 is TypeDef row 3. Cancellation passes through, and other failures are
        // returned as a comment in the text.
        var handle = MetadataTokens.EntityHandle((int)token);
        try
        {
            return new JsonObject
            {
                ["token"] = Token(token),
                ["language"] = "C#",
                ["text"] = loaded.Decompiler.DecompileAsString(handle),
                ["note"] = "来自引用程序集 " + Path.GetFileName(loaded.Path) + "（只读，不支持编辑）",
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new JsonObject { ["token"] = Token(token), ["language"] = "C#", ["text"] = "// 反编译失败: " + ex.Message };
        }
    }

    public JsonObject GetIlReferenced(int index, uint token)
    {
        var loaded = LoadReference(index);
        if (!loaded.Methods.TryGetValue(token, out var method)) throw new InvalidOperationException("引用程序集里没有 token " + Token(token) + " 对应的方法");
        // Passing a note makes IlPayload mark referenced-assembly IL as not editable.
        return IlPayload(method, "来自引用程序集 " + Path.GetFileName(loaded.Path) + "（只读，不支持编辑）");
    }

    // ---- cancellation, metadata reports, resolution --------------------------

    public void CancelCurrentWork()
    {
        var work = _currentWork;
        try { work?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Disposes the previous source and installs a fresh one for the new request, so a later
    /// CancelCurrentWork cancels only the most recent request.
    /// </summary>
    private CancellationToken BeginWork()
    {
        _currentWork?.Dispose();
        _currentWork = new CancellationTokenSource();
        return _currentWork.Token;
    }

    /// <summary>
    /// "pe" with an index gives one item's report, and without an index the full PE report. The
    /// other list groups treat a null or out-of-range index as a request for the whole list. An
    /// unknown group throws.
    /// </summary>
    public JsonObject MetadataReport(string group, int? index)
    {
        var text = group switch
        {
            "pe" when index is int i => PeItemReport(i),
            "pe" => PeReport(),
            "assemblyinfo" => AssemblyInfoReport()["text"]!.GetValue<string>(),
            "typerefs" => TypeRefReport(index),
            "references" => AssemblyRefReport(index),
            "resources" => ResourceReport(index),
            "types" => TypesReport(),
            _ => throw new InvalidOperationException("unknown metadata group: " + group),
        };
        return new JsonObject { ["text"] = text, ["language"] = "text" };
    }

    /// <summary>
    /// Reopens the file on disk, so the counts describe the saved file, not unsaved edits. Only
    /// tables from InterestingTables with at least one row are printed, with names left-aligned in
    /// 24 characters.
    /// </summary>
    private void AppendTableRowCounts(StringBuilder builder)
    {
        using var fs = File.OpenRead(SourcePath);
        using var pe = new PEReader(fs);
        var reader = pe.GetMetadataReader();
        foreach (var table in InterestingTables)
        {
            var count = reader.GetTableRowCount(table);
            if (count > 0) builder.AppendLine($"{table,-24}: {count:N0}");
        }
    }

    /// <summary>
    /// Builds the full text report of the file on disk: file size and modification time, COFF
    /// header, optional header, CLR header, metadata version string, non-empty table row counts and
    /// the section table. The optional-header and CLR parts are skipped when those headers are
    /// absent.
    /// </summary>
    private string PeReport()
    {
        var output = new StringBuilder();
        var info = new FileInfo(SourcePath);
        output.AppendLine($"文件      : {SourcePath}");
        output.AppendLine($"大小      : {info.Length:N0} 字节");
        output.AppendLine($"修改时间  : {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");

        using var fs = File.OpenRead(SourcePath);
        using var pe = new PEReader(fs);
        var headers = pe.PEHeaders;
        var reader = pe.GetMetadataReader();

        output.AppendLine();
        output.AppendLine("== COFF 头 ==");
        output.AppendLine($"机器          : {headers.CoffHeader.Machine}");
        output.AppendLine($"节数          : {headers.SectionHeaders.Length}");
        var ts = (uint)headers.CoffHeader.TimeDateStamp;
        output.AppendLine($"时间戳        : 0x{ts:X8} ({DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime():yyyy-MM-dd HH:mm:ss})");
        output.AppendLine($"特性          : {headers.CoffHeader.Characteristics}");

        var peHeader = headers.PEHeader;
        if (peHeader is not null)
        {
            output.AppendLine();
            output.AppendLine("== 可选头 ==");
            output.AppendLine($"格式          : {peHeader.Magic}");
            output.AppendLine($"链接器版本    : {peHeader.MajorLinkerVersion}.{peHeader.MinorLinkerVersion}");
            output.AppendLine($"入口点        : 0x{peHeader.AddressOfEntryPoint:X8}");
            output.AppendLine($"映像基址      : 0x{peHeader.ImageBase:X8}");
            output.AppendLine($"映像大小      : {peHeader.SizeOfImage:N0} 字节");
            output.AppendLine($"子系统        : {peHeader.Subsystem} {peHeader.MajorSubsystemVersion}.{peHeader.MinorSubsystemVersion}");
        }

        var cor20 = headers.CorHeader;
        if (cor20 is not null)
        {
            output.AppendLine();
            output.AppendLine("== CLR 头 ==");
            output.AppendLine($"标志          : {cor20.Flags}");
            // A zero entry point token or RVA is shown as "none" instead of 0x00000000.
            output.AppendLine($"入口点        : {(cor20.EntryPointTokenOrRelativeVirtualAddress != 0 ? "0x" + cor20.EntryPointTokenOrRelativeVirtualAddress.ToString("X8") : "(无)")}");
            output.AppendLine($"运行时版本    : {cor20.MajorRuntimeVersion}.{cor20.MinorRuntimeVersion}");
            output.AppendLine($"元数据大小    : {cor20.MetadataDirectory.Size:N0} 字节");
        }

        output.AppendLine();
        output.AppendLine("== 元数据 ==");
        output.AppendLine($"版本字符串    : {reader.MetadataVersion}");

        output.AppendLine();
        output.AppendLine("== 表行数 ==");
        foreach (var table in InterestingTables)
        {
            var count = reader.GetTableRowCount(table);
            if (count > 0) output.AppendLine($"{table,-24}: {count:N0}");
        }

        output.AppendLine();
        output.AppendLine("== 节 ==");
        foreach (var section in headers.SectionHeaders)
            output.AppendLine($"{section.Name,-10} 虚拟地址 0x{section.VirtualAddress:X8}  虚拟大小 {section.VirtualSize:N0}  原始大小 {section.SizeOfRawData:N0}");
        return output.ToString();
    }

    /// <summary>
    /// A valid index describes the type reference at that position in display-name order. A null or
    /// out-of-range index lists them all, each prefixed with its resolution scope name padded to 28
    /// characters.
    /// </summary>
    private string TypeRefReport(int? index)
    {
        var refs = _module.GetTypeRefs().OrderBy(t => DisplayTypeRefName(t), StringComparer.OrdinalIgnoreCase).ToList();
        if (index is int i && i >= 0 && i < refs.Count)
        {
            var t = refs[i];
            var b = new StringBuilder();
            b.AppendLine($"类型引用      : {t.FullName}");
            b.AppendLine($"解析范围      : {t.ResolutionScope?.Name?.String ?? "(无)"}");
            b.AppendLine($"解析范围类型  : {t.ResolutionScope?.GetType().Name ?? "(无)"}");
            b.AppendLine($"metadata token: 0x{t.MDToken.Raw:X8}");
            return b.ToString();
        }
        var all = new StringBuilder();
        all.AppendLine($"共 {refs.Count} 个类型引用");
        all.AppendLine();
        foreach (var t in refs)
            all.AppendLine($"{t.ResolutionScope?.Name?.String,-28} {t.FullName}");
        return all.ToString();
    }

    /// <summary>
    /// Follows the same pattern as TypeRefReport. An empty culture is shown as neutral, and a
    /// missing key gets a placeholder instead of hex.
    /// </summary>
    private string AssemblyRefReport(int? index)
    {
        var refs = _module.GetAssemblyRefs().OrderBy(r => r.Name?.String, StringComparer.OrdinalIgnoreCase).ToList();
        if (index is int i && i >= 0 && i < refs.Count)
        {
            var r = refs[i];
            var b = new StringBuilder();
            b.AppendLine($"程序集        : {r.Name?.String}");
            b.AppendLine($"版本          : {r.Version}");
            b.AppendLine($"区域          : {(string.IsNullOrEmpty(r.Culture?.String) ? "neutral" : r.Culture.String)}");
            var key = r.PublicKeyOrToken?.Data;
            b.AppendLine($"公钥标记      : {(key is not null && key.Length > 0 ? Convert.ToHexString(key).ToLowerInvariant() : "(无)")}");
            b.AppendLine($"标志          : {r.Attributes}");
            b.AppendLine($"metadata token: 0x{r.MDToken.Raw:X8}");
            return b.ToString();
        }
        var all = new StringBuilder();
        all.AppendLine($"共 {refs.Count} 个程序集引用");
        all.AppendLine();
        foreach (var r in refs)
            all.AppendLine($"{r.Name?.String,-45} {AssemblyRefDetail(r)}");
        return all.ToString();
    }

    /// <summary>
    /// Embedded resources also show up to 32 leading bytes in hex; a 10-byte resource shows all 10
    /// because Math.Min clamps the read length.
    /// </summary>
    private string ResourceReport(int? index)
    {
        var resources = _module.Resources.OrderBy(r => r.Name?.String, StringComparer.OrdinalIgnoreCase).ToList();
        if (index is int i && i >= 0 && i < resources.Count)
        {
            var resource = resources[i];
            var b = new StringBuilder();
            b.AppendLine($"名称          : {resource.Name?.String}");
            b.AppendLine($"类型          : {resource.GetType().Name}");
            b.AppendLine($"可见性        : {(resource.Attributes.HasFlag(ManifestResourceAttributes.Public) ? "public" : "private")}");
            b.AppendLine($"metadata token: 0x{resource.MDToken.Raw:X8}");
            if (resource is EmbeddedResource embedded)
            {
                var data = embedded.CreateReader();
                b.AppendLine($"大小          : {data.Length:N0} 字节");
                var prefix = data.ReadBytes((int)Math.Min(32, data.Length));
                b.AppendLine($"前 32 字节    : {Convert.ToHexString(prefix).ToLowerInvariant()}");
            }
            return b.ToString();
        }
        var all = new StringBuilder();
        all.AppendLine($"共 {resources.Count} 个资源");
        all.AppendLine();
        foreach (var resource in resources)
            all.AppendLine($"{resource.Name?.String,-60} {ResourceDetail(resource)}");
        return all.ToString();
    }

    /// <summary>
    /// Counts exclude the global module type. Nested types are counted separately from top-level
    /// ones, and the member totals include the members of nested types.
    /// </summary>
    private string TypesReport()
    {
        var types = _module.GetTypes().Where(t => !t.IsGlobalModuleType).ToList();
        var builder = new StringBuilder();
        builder.AppendLine($"顶层类型 : {types.Count(t => !t.IsNested)}");
        builder.AppendLine($"嵌套类型 : {types.Count(t => t.IsNested)}");
        builder.AppendLine($"字段     : {types.Sum(t => t.Fields.Count)}");
        builder.AppendLine($"方法     : {types.Sum(t => t.Methods.Count)}");
        builder.AppendLine($"属性     : {types.Sum(t => t.Properties.Count)}");
        builder.AppendLine($"事件     : {types.Sum(t => t.Events.Count)}");
        return builder.ToString();
    }

    /// <summary>
    /// Fixed list of the tables the reports consider. Tables not named here are never reported even
    /// if they have rows, and the printed order follows this array.
    /// </summary>
    private static readonly TableIndex[] InterestingTables = new TableIndex[]
    {
        TableIndex.Module, TableIndex.TypeRef, TableIndex.TypeDef, TableIndex.Field,
        TableIndex.MethodDef, TableIndex.Param, TableIndex.InterfaceImpl, TableIndex.MemberRef,
        TableIndex.Constant, TableIndex.CustomAttribute, TableIndex.FieldMarshal, TableIndex.DeclSecurity,
        TableIndex.ClassLayout, TableIndex.FieldLayout, TableIndex.StandAloneSig, TableIndex.EventMap,
        TableIndex.Event, TableIndex.PropertyMap, TableIndex.Property, TableIndex.MethodSemantics,
        TableIndex.MethodImpl, TableIndex.ModuleRef, TableIndex.TypeSpec, TableIndex.ImplMap,
        TableIndex.FieldRva, TableIndex.Assembly, TableIndex.AssemblyRef, TableIndex.File,
        TableIndex.ExportedType, TableIndex.ManifestResource, TableIndex.NestedClass,
        TableIndex.GenericParam, TableIndex.MethodSpec, TableIndex.GenericParamConstraint,
    };

    /// <summary>
    /// Returns a fixed phrase when the module has no Assembly row. Otherwise it joins "v" plus the
    /// version with the target framework text, giving an empty string when neither is known.
    /// </summary>
    private string AssemblyDetail()
    {
        var asm = _module.Assembly;
        if (asm is null) return "module (no assembly manifest)";
        var parts = new List<string>();
        if (asm.Version is not null) parts.Add("v" + asm.Version);
        var fw = TargetFramework(asm) ?? TargetFramework(_module);
        if (fw is not null) parts.Add(fw);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns the first constructor argument of TargetFrameworkAttribute, which dnlib may expose
    /// as either UTF8String or string. No attribute, no arguments, another argument type or any
    /// exception all give null.
    /// </summary>
    private static string? TargetFramework(IHasCustomAttribute owner)
    {
        try
        {
            var attribute = owner.CustomAttributes.FirstOrDefault(a => a.TypeFullName == "System.Runtime.Versioning.TargetFrameworkAttribute");
            if (attribute is null || attribute.ConstructorArguments.Count == 0) return null;
            return attribute.ConstructorArguments[0].Value switch
            {
                UTF8String utf8 => utf8.String,
                string s => s,
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Children are ordered fields, properties, events, methods, then nested types, each group
    /// sorted case-insensitively by name; nested types recurse with the same referenceIndex. A type
    /// is flagged compilerGenerated by its attributes and synthetic by its name, while members get
    /// only the name check.
    /// </summary>
    private static JsonObject TypeNode(TypeDef t, int? referenceIndex = null)
    {
        var children = new JsonArray();
        foreach (var f in t.Fields.OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            children.Add(MemberNode("field", f.Name.String, f.MDToken.Raw, FieldDetail(f), referenceIndex, IsSyntheticName(f.Name.String)));
        foreach (var p in t.Properties.OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            children.Add(MemberNode("property", p.Name.String, p.MDToken.Raw, PropertyDetail(p), referenceIndex, IsSyntheticName(p.Name.String)));
        foreach (var e in t.Events.OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            children.Add(MemberNode("event", e.Name.String, e.MDToken.Raw, EventDetail(e), referenceIndex, IsSyntheticName(e.Name.String)));
        foreach (var m in t.Methods.OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            children.Add(MemberNode("method", m.Name.String, m.MDToken.Raw, MethodDetail(m), referenceIndex, IsSyntheticName(m.Name.String)));
        foreach (var nested in t.NestedTypes.OrderBy(x => x.Name.String, StringComparer.OrdinalIgnoreCase))
            children.Add(TypeNode(nested, referenceIndex));
        return new JsonObject
        {
            ["kind"] = "type",
            ["name"] = t.Name.String,
            ["token"] = Token(t.MDToken.Raw),
            ["ref"] = referenceIndex,
            ["detail"] = TypeDetail(t),
            ["compilerGenerated"] = HasCompilerGeneratedAttribute(t),
            ["synthetic"] = IsSyntheticName(t.Name.String),
            ["children"] = children,
        };
    }

    private static JsonObject MemberNode(string kind, string name, uint token, string detail, int? referenceIndex = null, bool synthetic = false) => new()
    {
        ["kind"] = kind,
        ["name"] = name,
        ["token"] = Token(token),
        ["detail"] = detail,
        ["ref"] = referenceIndex,
        ["synthetic"] = synthetic,
    };

    /// <summary>
    /// For example, 0x2000005 formats as "0x02000005". TypeRefNodes builds the same form inline.
    /// </summary>
    internal static string Token(uint raw) => "0x" + raw.ToString("X8");

    /// <summary>
    /// The kind tests run in priority order, so an abstract sealed class prints as "static class"
    /// and an enum is never reported as a struct. The base type is omitted for System.Object, enums
    /// and value types. Interfaces follow the base with ", " or start the list with " : ", e.g.
    /// "public class Foo : Ns.Bar, System.IDisposable". Any exception while reading the base or
    /// interfaces leaves the text built so far.
    /// </summary>
    private static string TypeDetail(TypeDef t)
    {
        var kind = t.IsInterface ? "interface" : t.IsEnum ? "enum" : t.IsValueType ? "struct" :
                   t.IsAbstract && t.IsSealed ? "static class" : "class";
        var b = new StringBuilder(Access(t)).Append(kind).Append(' ').Append(t.Name.String);
        try
        {
            if (t.BaseType is not null && t.BaseType.FullName != "System.Object" && !t.IsEnum && !t.IsValueType)
                b.Append(" : ").Append(t.BaseType.FullName);
            var ifaces = t.Interfaces.Where(i => i.Interface is not null)
                .Select(i => i.Interface!.FullName).ToList();
            if (ifaces.Count > 0)
                b.Append(t.BaseType is not null && t.BaseType.FullName != "System.Object" && !t.IsEnum && !t.IsValueType ? ", " : " : ")
                 .Append(string.Join(", ", ifaces));
        }
        catch { }
        return b.ToString();
    }

    /// <summary>
    /// abstract takes precedence over virtual, and a virtual final method (a sealed override) gets
    /// neither keyword. A null signature prints "?" as the return type with an empty parameter
    /// list.
    /// </summary>
    private static string MethodDetail(MethodDef m)
    {
        var b = new StringBuilder(Access(m));
        if (m.IsStatic) b.Append("static ");
        if (m.IsAbstract) b.Append("abstract ");
        else if (m.IsVirtual && !m.IsFinal) b.Append("virtual ");
        var sig = m.MethodSig;
        // Method signatures can reference unresolved assemblies/types; format
        // defensively instead of allowing tree metadata to throw.
        b.Append(sig is null ? "?" : SafeTypeName(sig.RetType)).Append(' ').Append(m.Name.String).Append('(');
        if (sig?.Params is { } ps)
            b.Append(string.Join(", ", ps.Select(p => SafeTypeName(p))));
        return b.Append(')').ToString();
    }

    /// <summary>
    /// const and readonly are exclusive, and const is checked first.
    /// </summary>
    private static string FieldDetail(FieldDef f)
    {
        var b = new StringBuilder(Access(f));
        if (f.IsStatic) b.Append("static ");
        if (f.IsLiteral) b.Append("const ");
        else if (f.IsInitOnly) b.Append("readonly ");
        return b.Append(SafeTypeName(f.FieldType)).Append(' ').Append(f.Name.String).ToString();
    }

    /// <summary>
    /// Access is taken from the getter, or from the setter when there is no getter; with neither,
    /// no modifier is printed. Output is shaped like "public &lt;type&gt; Name { get; set; }".
    /// </summary>
    private static string PropertyDetail(PropertyDef p)
    {
        var b = new StringBuilder();
        var accessor = p.GetMethod ?? p.SetMethod;
        if (accessor is not null) b.Append(Access(accessor));
        b.Append(SafeTypeName(p.PropertySig?.RetType)).Append(' ').Append(p.Name.String).Append(" { ");
        if (p.GetMethod is not null) b.Append("get; ");
        if (p.SetMethod is not null) b.Append("set; ");
        return b.Append('}').ToString();
    }

    /// <summary>
    /// Access comes from the add accessor only; without one, no modifier is printed.
    /// </summary>
    private static string EventDetail(EventDef e)
    {
        var b = new StringBuilder();
        if (e.AddMethod is not null) b.Append(Access(e.AddMethod));
        return b.Append("event ").Append(SafeTypeName(e.EventType)).Append(' ').Append(e.Name.String).ToString();
    }

    // Method / field / property / event signatures can reference types dnlib could
    // not resolve; just falling back to "?" keeps the tree rendering.
    private static string SafeTypeName(object? typeSig)
    {
        if (typeSig is null) return "?";
        try { return typeSig.ToString() ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>
    /// Only TypeDefs get a keyword. A top-level type that is not public is reported as internal,
    /// and nested assembly and family-and-assembly types also fall through to internal.
    /// </summary>
    private static string Access(ITypeDefOrRef t) => t is TypeDef d
        ? (d.IsPublic || d.IsNestedPublic ? "public " : d.IsNestedFamily || d.IsNestedFamilyOrAssembly ? "protected " : d.IsNestedPrivate ? "private " : "internal ")
        : string.Empty;

    /// <summary>
    /// Family-and-assembly and plain assembly access both print as internal, as does any other
    /// access not matched earlier.
    /// </summary>
    private static string Access(MethodDef m) => m.IsPublic ? "public " : m.IsPrivate ? "private " :
        m.IsFamily ? "protected " : m.IsFamilyOrAssembly ? "protected internal " : "internal ";

    private static string Access(FieldDef f) => f.IsPublic ? "public " : f.IsPrivate ? "private " :
        f.IsFamily ? "protected " : f.IsFamilyOrAssembly ? "protected internal " : "internal ";

    // Roslyn synthesised members: closure/display-class and iterator/state-machine
    // types, backing fields, anonymous-type members.
    private static bool IsSyntheticName(string name)
    {
        // Any single match is enough; e.g. "<Name>k__BackingField" is already caught by its
        // leading '<', and the later checks catch markers that appear mid-name.
        if (name.Length == 0) return true;
        if (name.StartsWith("<", StringComparison.Ordinal)) return true;
        if (name.StartsWith("dummy_ptr", StringComparison.Ordinal)) return true;
        if (name.Contains("__StaticArrayInitTypeSize=", StringComparison.Ordinal)) return true;
        if (name.Contains("k__BackingField", StringComparison.Ordinal)) return true;
        return false;
    }

    // Roslyn annotates compiler-lowered members with these custom attributes.
    private static bool HasCompilerGeneratedAttribute(IHasCustomAttribute member)
    {
        // Only these two attribute names are checked, and a failure to read the attributes gives
        // false.
        try
        {
            return member.CustomAttributes.Any(a =>
            {
                var n = a.TypeFullName;
                return n == "System.Runtime.CompilerServices.CompilerGeneratedAttribute"
                    || n == "System.Runtime.CompilerServices.AsyncStateMachineAttribute";
            });
        }
        catch { return false; }
    }

    /// <summary>Decompile with cooperative cancellation supplied by the caller.</summary>
    public JsonObject DecompileNodeWithToken(uint token, CancellationToken cancellation)
    {
        RefreshPreviewIfNeeded();
        _decompiler.CancellationToken = cancellation;
        try
        {
            // For example, 0x06000012 becomes the handle for MethodDef row 0x12.
            var handle = MetadataTokens.EntityHandle((int)token);
            return new JsonObject
            {
                ["token"] = Token(token),
                ["language"] = "C#",
                ["text"] = _decompiler.DecompileAsString(handle),
            };
        }
        finally { _decompiler.CancellationToken = CancellationToken.None; }
    }

    /// <summary>
    /// Registers the request for CancelCurrentWork. On a failure other than cancellation, it tries
    /// the type that declares the member and returns that with a note. If that also fails, or the
    /// token is unknown to the indexes, it returns the error as a C# comment.
    /// </summary>
    public JsonObject DecompileNode(uint token)
    {
        RefreshPreviewIfNeeded();
        // BeginWork runs after the preview refresh, so writing the preview itself cannot be
        // cancelled.
        var cancellation = BeginWork();
        _decompiler.CancellationToken = cancellation;
        var handle = MetadataTokens.EntityHandle((int)token);
        try
        {
            return new JsonObject
            {
                ["token"] = Token(token),
                ["language"] = "C#",
                ["text"] = _decompiler.DecompileAsString(handle),
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            var owner = FindDeclaringType(token);
            if (owner is not null)
            {
                try
                {
                    return new JsonObject
                    {
                        ["token"] = Token(owner.MDToken.Raw),
                        ["language"] = "C#",
                        ["text"] = _decompiler.DecompileAsString(MetadataTokens.EntityHandle((int)owner.MDToken.Raw)),
                        ["note"] = "decompiled declaring type; direct decompilation failed: " + ex.Message,
                    };
                }
                catch { }
            }
            return new JsonObject
            {
                ["token"] = Token(token),
                ["language"] = "C#",
                ["text"] = "// decompilation failed: " + ex.Message,
            };
        }
        finally { _decompiler.CancellationToken = CancellationToken.None; }
    }

    /// <summary>
    /// Type tokens resolve to the type itself and member tokens to their declaring type. Anything
    /// else, including members of the global type, gives null.
    /// </summary>
    private TypeDef? FindDeclaringType(uint token)
    {
        if (_types.TryGetValue(token, out var type)) return type;
        if (_members.TryGetValue(token, out var member)) return member.DeclaringType;
        return null;
    }

    /// <summary>
    /// Covers main-module methods only, and its error tells an unknown token apart from a token
    /// that names a field, property or event.
    /// </summary>
    public JsonObject GetIl(uint token)
    {
        if (!_members.TryGetValue(token, out var member)) throw new InvalidOperationException("no method with token " + Token(token));
        if (member is not MethodDef method) throw new InvalidOperationException(Token(token) + " is a " + member.GetType().Name + ", not a method");
        return IlPayload(method, null);
    }

    /// <summary>
    /// Methods without a body return an empty instruction list and are never editable. Otherwise
    /// each instruction appears twice: as a text line and as a JSON object with offset, opcode and
    /// operand. editable is true only when no note was given, which is the case for main-module
    /// methods.
    /// </summary>
    private static JsonObject IlPayload(MethodDef method, string? note)
    {
        var body = method.Body;
        if (body is null) return new JsonObject
        {
            ["token"] = Token(method.MDToken.Raw),
            ["text"] = "// method has no body (abstract / extern / pinvoke)",
            ["instructions"] = new JsonArray(),
            ["editable"] = false,
            ["note"] = note,
        };
        var text = new StringBuilder();
        var instructions = new JsonArray();
        foreach (var ins in body.Instructions)
        {
            var operand = FormatOperand(ins.Operand);
            // Offsets are written as four hex digits, matching the labels FormatOperand gives
            // branch targets, e.g. "IL_0010: br.s IL_0024".
            text.Append("IL_").Append(ins.Offset.ToString("X4")).Append(": ").Append(ins.OpCode.Name);
            if (operand.Length > 0) text.Append(' ').Append(operand);
            text.Append('\n');
            instructions.Add(new JsonObject
            {
                ["offset"] = (int)ins.Offset,
                ["opcode"] = ins.OpCode.Name,
                ["operand"] = operand.Length == 0 ? null : operand,
            });
        }
        return new JsonObject
        {
            ["token"] = Token(method.MDToken.Raw),
            ["text"] = text.ToString(),
            ["instructions"] = instructions,
            ["maxStack"] = body.MaxStack,
            ["initLocals"] = body.InitLocals,
            ["editable"] = note == null,
            ["exceptionHandlers"] = body.ExceptionHandlers.Count,
            ["note"] = note,
        };
    }

    /// <summary>
    /// Strings are quoted with backslashes escaped before quotes, so the backslash added for a
    /// quote is not doubled: a"b\ becomes "a\"b\\". Branch targets use the same IL_ label as the
    /// instruction lines. Other operands use their ToString, and a null operand gives no operand
    /// text.
    /// </summary>
    private static string FormatOperand(object operand) => operand switch
    {
        null => string.Empty,
        string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        Instruction t => "IL_" + t.Offset.ToString("X4"),
        _ => operand.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Only flags the change; unlike StructureChanged, it does not rebuild the token indexes.
    /// </summary>
    public void MarkDirty() => Dirty = true;

    /// <summary>
    /// Writes the module with dnlib. Preserving row IDs keeps the tokens already handed out in the
    /// tree valid in the written file, which the preview relies on; without it, removed rows can
    /// shift the tokens of later rows.
    /// </summary>
    private void WriteModule(string path, bool preserveRids)
    {
        var options = new ModuleWriterOptions(_module);
        if (preserveRids)
        {
            // Keep existing row IDs so metadata tokens stay stable.
            options.MetadataOptions ??= new MetadataOptions();
            options.MetadataOptions.Flags |= MetadataFlags.PreserveRids;
        }
        _module.Write(path, options);
    }

    /// <summary>
    /// Stays recorded until the next Save, which then writes without preserved row IDs.
    /// </summary>
    public void NoteRowRemoved() => _rowRemoved = true;
    public bool RowsRemoved => _rowRemoved;
    /// <summary>
    /// For edits that add, remove or rename types and members: marks the session dirty and rebuilds
    /// both indexes so new tokens can be looked up.
    /// </summary>
    public void StructureChanged() { MarkDirty(); Index(); }

    public TypeDef RequireType(uint token)
    {
        // Throws for unknown tokens, including the global type's token, which Index never adds.
        if (!_types.TryGetValue(token, out var type)) throw new InvalidOperationException("no type with token " + Token(token));
        return type;
    }

    /// <summary>
    /// Returns null for unknown tokens instead of throwing, unlike RequireType and RequireMethod.
    /// </summary>
    public IMemberDef? FindMember(uint token) => _members.TryGetValue(token, out var member) ? member : null;
    /// <summary>
    /// Reload replaces this instance, so callers must fetch it again after Reload or Save rather
    /// than keeping the old reference.
    /// </summary>
    public ModuleDefMD Module => _module;

    public MethodDef RequireMethod(uint token)
    {
        if (!_members.TryGetValue(token, out var member) || member is not MethodDef method)
            throw new InvalidOperationException("no method with token " + Token(token));
        return method;
    }

    /// <summary>
    /// True when the last Save wrote without preserved row IDs, meaning tokens from before the save
    /// may no longer point at the same rows.
    /// </summary>
    public bool LastSaveRenumbered { get; private set; }

    public string Save(string? targetPath)
    {
        // A null or empty target saves over SourcePath.
        var target = string.IsNullOrEmpty(targetPath) ? SourcePath : Path.GetFullPath(targetPath);
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        LastSaveRenumbered = _rowRemoved;
        // The module is written to a uniquely named temp file and only then moved over the target,
        // so a failure while writing leaves the target untouched and leaves Dirty and _rowRemoved
        // unchanged.
        var tmp = Path.Combine(Path.GetTempPath(), "ilworkbench-" + Guid.NewGuid().ToString("N") + ".dll");
        WriteModule(tmp, preserveRids: !_rowRemoved);
        File.Move(tmp, target, true);
        DeletePreview();
        Dirty = false;
        _rowRemoved = false;
        // SourcePath changes before Reload, so a save to another path continues on the new file.
        // Later PE reports, row counts and reference searches then use the new location, and the
        // reload makes tokens and indexes match what was written.
        SourcePath = target;
        Reload();
        return target;
    }

    private sealed class ReferencedModule
    {
        public string Path { get; init; } = string.Empty;
        public required ModuleDefMD Module { get; init; }
        public required CSharpDecompiler Decompiler { get; init; }
        public Dictionary<uint, MethodDef> Methods { get; init; } = new();
    }

    /// <summary>
    /// Removes the preview file first, then releases the cancellation source and disposes every
    /// referenced module and the main module.
    /// </summary>
    public void Dispose()
    {
        DeletePreview();
        _currentWork?.Dispose();
        foreach (var reference in _referenced.Values) reference.Module.Dispose();
        _referenced.Clear();
        _module.Dispose();
    }
}
