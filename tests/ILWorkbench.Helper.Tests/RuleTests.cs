/*
 * Calls helper types in-process, without the protocol. FileProbe.Analyse takes a path and the
 * exception from a failed load, and reports the file's size and a kind drawn from its leading
 * bytes or its absence. IlEditing must reject bad edit requests with InvalidOperationException
 * before the method changes.
 */
using System.Text.Json;
using Xunit;

namespace ILWorkbench.Helper.Tests;

public class RuleTests
{
    /// <summary>
    /// Each array starts with the leading bytes of the kind named: ELF, Mach-O and zip signatures,
    /// MZ for badPE, printable text, and none of these for unknown.
    /// </summary>
    [Theory]
    [InlineData("elf", new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0 })]
    [InlineData("machO", new byte[] { 0xCF, 0xFA, 0xED, 0xFE, 7, 0, 0, 1 })]
    [InlineData("zip", new byte[] { (byte)'P', (byte)'K', 3, 4, 20, 0, 0, 0 })]
    [InlineData("badPE", new byte[] { (byte)'M', (byte)'Z', 0x90, 0, 3, 0, 0, 0, 4, 0 })]
    [InlineData("text", new byte[] { (byte)'h', (byte)'i', (byte)' ', (byte)'t', (byte)'h', (byte)'e', (byte)'r', (byte)'e', 0 })]
    [InlineData("unknown", new byte[] { 0, 1, 2, 3, 0xFF, 0xFE, 0x80, 0x81 })]
    public void FileProbeClassifiesByLeadingBytes(string kind, byte[] bytes)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("ilwb-test-").FullName, "probe.bin");
        File.WriteAllBytes(path, bytes);
        var result = FileProbe.Analyse(path, new BadImageFormatException("load failed"));
        Assert.Equal(kind, result.Kind);
        Assert.Equal(bytes.Length, result.Size);
    }

    [Fact]
    public void FileProbeTellsDirectoryFromMissing()
    {
        var folder = Directory.CreateTempSubdirectory("ilwb-test-").FullName;
        // An existing folder and an absent file are told apart, even though both come with a plain
        // exception.
        Assert.Equal("directory", FileProbe.Analyse(folder, new Exception("x")).Kind);
        Assert.Equal("missing", FileProbe.Analyse(Path.Combine(folder, "absent.dll"), new Exception("x")).Kind);
    }

    [Fact]
    public void IlEditingRejectsBadRequestsBeforeChangingTheMethod()
    {
        using var session = new AssemblySession(HelperClient.FreshSample());
        var method = session.Module.Find("SampleLib.Banner", false).FindMethod("SecretMessage");
        var token = method.MDToken.Raw;
        string Error(Action edit) => Assert.Throws<InvalidOperationException>(edit).Message;
        JsonElement Json(string value) => JsonDocument.Parse(value).RootElement;

        Assert.Equal("unknown opcode: bogus", Error(() => IlEditing.ReplaceInstruction(session, token, 0, "bogus", null)));
        Assert.Equal("ldstr requires an operand", Error(() => IlEditing.InsertInstruction(session, token, 0, "ldstr", null)));
        Assert.Equal("no instruction at IL_0063", Error(() => IlEditing.RemoveInstruction(session, token, 0x63)));
        // SecretMessage's body is ldstr at IL_0000 and ret at IL_0005, since ldstr with its token
        // takes five bytes; 0x63 lies past the end.
        Assert.Equal("instruction at IL_0005 (ret) does not carry a constant", Error(() => IlEditing.SetConstant(session, token, 5, Json("1"))));
        Assert.Equal("cannot resolve member reference: System.Void No::Such()", Error(() => IlEditing.InsertInstruction(session, token, 0, "call", Json("\"System.Void No::Such()\""))));
        // Every rejected request must leave both instructions in place and the session not marked
        // dirty.
        Assert.Equal(2, method.Body.Instructions.Count);
        Assert.False(session.Dirty);
    }
}
