/*
 * Classifies a path that failed to load without loading it. Directories and missing paths are told
 * apart first; then up to eight leading bytes are matched against Mach-O, ELF, ZIP, MZ and
 * plain-text signatures, in that order. An MZ file is opened a second time with PEReader to read
 * its machine type and whether it has a CLR header. Every outcome, a failure of the probe itself
 * included, is a Result carrying the caller's error message, which ErrorNode wraps in a JSON tree
 * node.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection.PortableExecutable;
using System.Text.Json.Nodes;

namespace ILWorkbench.Helper;

/// <summary>
/// Classifies a path that could not be loaded, by its existence and leading bytes, so callers
/// can report a named node explaining the miss instead of an exception.
/// </summary>
public static class FileProbe
{
    [SuppressMessage("Design", "CA1031", Justification = "Probing must never itself throw; unreadable paths are reported as a kind.")]
    public static Result Analyse(string path, Exception error)
    {
        var reason = error.Message;
        try
        {
            if (Directory.Exists(path))
            {
                return new Result("directory", reason, 0, "-", "-", false, null);
            }

            if (!File.Exists(path))
            {
                return new Result("missing", reason, 0, "-", "-", false, null);
            }

            var info = new FileInfo(path);
            var magic = new byte[8];
            using (var stream = File.OpenRead(path))
            {
                var read = stream.Read(magic, 0, magic.Length);
                // A short file fills only part of the buffer; trimming keeps magicHex and the text
                // check to the bytes actually read, so a three-byte file skips the four-byte
                // checks.
                if (read < magic.Length)
                {
                    Array.Resize(ref magic, Math.Max(read, 0));
                }
            }

            var magicHex = Convert.ToHexString(magic).ToLowerInvariant();
            if (magic.Length >= 4)
            {
                // Both byte orders are built so that one comparison covers either; the bytes CF FA
                // ED FE give le 0xFEEDFACF.
                var be = (uint)magic[0] << 24 | (uint)magic[1] << 16 | (uint)magic[2] << 8 | magic[3];
                var le = magic[0] | (uint)magic[1] << 8 | (uint)magic[2] << 16 | (uint)magic[3] << 24;
                if (le is 0xFEEDFACE or 0xFEEDFACF || be is 0xCAFEBABE or 0xCAFEBABF)
                {
                    return new Result("machO", reason, info.Length, magicHex, "-", false, null);
                }

                if (magic[0] == 0x7F && magic[1] == (byte)'E' && magic[2] == (byte)'L' && magic[3] == (byte)'F')
                {
                    return new Result("elf", reason, info.Length, magicHex, "-", false, null);
                }

                // Only two bytes are compared here, yet a file shorter than four bytes that starts
                // with PK never reaches this check and may end as text.
                if (magic[0] == (byte)'P' && magic[1] == (byte)'K')
                {
                    return new Result("zip", reason, info.Length, magicHex, "-", false, null);
                }
            }

            if (magic.Length >= 2 && magic[0] == (byte)'M' && magic[1] == (byte)'Z')
            {
                try
                {
                    using var stream = File.OpenRead(path);
                    using var pe = new PEReader(stream);
                    var headers = pe.PEHeaders;
                    var machine = headers.CoffHeader.Machine.ToString();
                    // A CLR header marks a managed image that still failed to load; without one
                    // the file is reported as native.
                    return headers.CorHeader is null
                        ? new Result("native", reason, info.Length, magicHex, machine, false, null)
                        : new Result("badManagedImage", reason, info.Length, magicHex, machine, true, null);
                }
                catch (Exception peError)
                {
                    return new Result("badPE", reason + " / " + peError.Message, info.Length, magicHex, "-", false, null);
                }
            }

            // Every byte read must be tab, LF, CR or printable ASCII; an empty file ends as
            // unknown with an empty magic.
            if (magic.Length > 0 && magic.All(b => b is 9 or 10 or 13 || (b >= 32 && b < 127)))
            {
                return new Result("text", reason, info.Length, magicHex, "-", false, null);
            }

            return new Result("unknown", reason, info.Length, magicHex, "-", false, null);
        }
        catch (Exception probeError)
        {
            // Size and magic are reset here because the failure may come before they were read.
            return new Result("unknown", reason + " / " + probeError.Message, 0, "-", "-", false, null);
        }
    }

    /// <summary>
    /// The Result kind becomes the detail of a node that has no children and no token and is
    /// grouped as fileerror.
    /// </summary>
    public static JsonObject ErrorNode(string path, Result result) => new()
    {
        ["kind"] = "error",
        ["name"] = Path.GetFileName(path),
        ["detail"] = result.Kind,
        ["path"] = path,
        ["group"] = "fileerror",
        ["token"] = null,
        ["children"] = new JsonArray(),
    };

    public sealed record Result(
        string Kind,
        string Reason,
        long Size,
        string Magic,
        string Machine,
        bool HasClrHeader,
        string? TargetFramework);
}
