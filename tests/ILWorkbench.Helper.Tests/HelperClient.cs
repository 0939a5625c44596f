/*
 * Starts the built helper with dotnet from the test output folder, with stdin and stdout
 * redirected. Run covers one-shot options: it closes stdin, reads everything printed, waits for
 * exit and asserts a zero exit code. An instance stays running for protocol tests, writing one
 * JSON request per line and reading one reply line per request; Data and Error also assert the
 * reply's ok flag. Find and TokenOf search tree JSON for a node's token.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ILWorkbench.Helper.Tests;

/// <summary>
/// Starts the built helper as a client does and speaks its line protocol over stdin/stdout.
/// </summary>
internal sealed class HelperClient : IDisposable
{
    public static readonly string Folder = AppContext.BaseDirectory;
    public static readonly string Sample = Path.Combine(Folder, "SampleLib.dll");

    private readonly Process _process;

    public HelperClient(params string[] args) => _process = Process.Start(StartInfo(args))!;

    public Process Process => _process;

    public static ProcessStartInfo StartInfo(string[] args)
    {
        // UseShellExecute must be false for redirection to work.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Folder, "ILWorkbench.Helper.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    /// <summary>Runs a one-off option and returns what it printed.</summary>
    public static string Run(params string[] args)
    {
        using var client = new HelperClient(args);
        // Closing stdin first means the helper sees end of input instead of waiting for request
        // lines.
        client._process.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe cannot hold up the exit.
        var output = client._process.StandardOutput.ReadToEnd();
        client._process.WaitForExit();
        Assert.Equal(0, client._process.ExitCode);
        return output;
    }

    /// <summary>A copy of SampleLib.dll in a folder of its own, for a test that edits it.</summary>
    public static string FreshSample()
    {
        // A new temp subdirectory per call keeps copies apart, while each file keeps the name
        // SampleLib.dll.
        var folder = Directory.CreateTempSubdirectory("ilwb-test-").FullName;
        var path = Path.Combine(folder, "SampleLib.dll");
        File.Copy(Sample, path);
        return path;
    }

    public void SendLine(string line) => _process.StandardInput.WriteLine(line);

    public JsonObject ReadReply() => JsonNode.Parse(_process.StandardOutput.ReadLine()!)!.AsObject();

    /// <summary>
    /// The next line is taken as this request's reply, so a caller that left earlier replies unread
    /// must read them first.
    /// </summary>
    public JsonObject Call(object request)
    {
        SendLine(JsonSerializer.Serialize(request));
        return ReadReply();
    }

    public JsonNode Data(object request)
    {
        var reply = Call(request);
        Assert.True(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        return reply["data"]!;
    }

    public string Error(object request)
    {
        var reply = Call(request);
        Assert.False(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        return reply["error"]!.GetValue<string>();
    }

    public string Text(object request) => Data(request)["text"]!.GetValue<string>();

    public static string TokenOf(JsonNode node, string kind, string name) =>
        Find(node, kind, name) ?? throw new InvalidOperationException($"no {kind} {name}");

    /// <summary>The token of the first node of that kind and name, depth first, or null.</summary>
    public static string? Find(JsonNode node, string kind, string name)
    {
        // The node is checked before its children, and a node without "children" is a leaf, so the
        // first pre-order match wins.
        if (node["kind"]?.GetValue<string>() == kind && node["name"]?.GetValue<string>() == name)
            return node["token"]!.GetValue<string>();
        foreach (var child in node["children"] as JsonArray ?? new JsonArray())
            if (Find(child!, kind, name) is { } found)
                return found;
        return null;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            try { _process.StandardInput.Close(); } catch (IOException) { }
            // After stdin is closed, the helper gets up to 10 seconds to exit before it is killed.
            if (!_process.WaitForExit(10000)) _process.Kill();
        }
        _process.Dispose();
    }
}
