/*
 * Runs the helper once per command-line option through HelperClient.Run, which asserts a zero exit
 * code, and checks the printed text. Tokens come from the JSON that --tree prints.
 */
using System.Text.Json.Nodes;
using Xunit;
using static ILWorkbench.Helper.Tests.HelperClient;

namespace ILWorkbench.Helper.Tests;

public class CommandLineTests
{
    [Fact]
    public void PingPrintsVersion() => Assert.StartsWith("{\"ok\":true,\"version\":", Run("--ping"));

    /// <summary>
    /// Passes only if TokenOf finds the method, because TokenOf throws otherwise.
    /// </summary>
    [Fact]
    public void TreePrintsTheAssembly() =>
        TokenOf(JsonNode.Parse(Run("--tree", Sample))!, "method", "SecretMessage");

    [Fact]
    public void DecompileAndIlPrintAMethod()
    {
        var token = TokenOf(JsonNode.Parse(Run("--tree", Sample))!, "method", "SecretMessage");
        Assert.Contains("return \"the original secret\";", Run("--decompile", Sample, token));
        Assert.StartsWith("IL_0000: ldstr \"the original secret\"", Run("--il", Sample, token));
    }

    [Fact]
    public void CancelTestHonoursCancellation()
    {
        var decompiler = Path.Combine(Folder, "ICSharpCode.Decompiler.dll");
        var token = TokenOf(JsonNode.Parse(Run("--tree", decompiler))!, "type", "ExpressionBuilder");
        Assert.Contains("(cancellation honoured)", Run("--canceltest", decompiler, token));
    }

    [Fact]
    public void PatchDemoSavesThePatchedConstant()
    {
        // FreshSample only supplies a private folder for the output; the patch itself reads the
        // shared Sample.
        var saved = Path.Combine(Path.GetDirectoryName(FreshSample())!, "patched.dll");
        Assert.Contains("saved -> " + saved, Run("--patch-demo", Sample, saved));
        var banner = TokenOf(JsonNode.Parse(Run("--tree", saved))!, "type", "Banner");
        Assert.Contains("return \"patched-by-ilworkbench\";", Run("--decompile", saved, banner));
    }

    [Fact]
    public void StructureDemoSavesItsEdits()
    {
        var source = FreshSample();
        var saved = Path.Combine(Path.GetDirectoryName(source)!, "structured.dll");
        var output = Run("--structure-demo", source, saved);
        // Each step from 1) to 10) must start a line; prefixing "\n" lets step 1 match at the very
        // start of the output.
        for (var step = 1; step <= 10; step++)
            Assert.Contains($"\n{step}) ", "\n" + output);

        var tree = JsonNode.Parse(Run("--tree", saved))!;
        TokenOf(tree, "field", "Version");
        TokenOf(tree, "method", "Sum");
        TokenOf(tree, "method", "Ping");
        Assert.Null(Find(tree, "method", "Render"));
        Assert.Null(Find(tree, "type", "Throwaway"));
    }
}
