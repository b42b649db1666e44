/*
 * Starts the packaged GHubHost.exe as a child process, sends it one length-prefixed JSON request
 * on standard input and checks either one framed reply or a silent refusal. Run is also used by
 * the installer tests. The allowed origin is always read from host.json, and another test derives
 * it from the extension key, so the two manifests must agree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public sealed class HostTests
{
    internal static readonly string Package = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    // Runs a program of the package as a process and returns its exit code and standard output.
    internal static int Run(string program, string arguments, byte[] input, out byte[] output,
                            IDictionary<string, string> environment = null)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // A null environment becomes an empty map, so the child inherits this process's variables
        // unchanged.
        foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
            start.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process process = Process.Start(start))
        {
            process.StandardInput.BaseStream.Write(input, 0, input.Length);
            // Closing standard input gives the child end of input after the one request.
            process.StandardInput.Close();
            MemoryStream read = new MemoryStream();
            // Output is read to its end before WaitForExit, so a child that fills the pipe is not
            // left blocked.
            process.StandardOutput.BaseStream.CopyTo(read);
            process.WaitForExit();
            output = read.ToArray();
            return process.ExitCode;
        }
    }

    private static Dictionary<string, object> Manifest(string file)
    {
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Package, file)));
    }

    private static string Origin()
    {
        return (string)((System.Collections.IList)Manifest("host.json")["allowed_origins"])[0];
    }

    /// <summary>
    /// The 4-byte length comes from BitConverter in this machine's byte order and is passed apart
    /// from the body, so a test can send a length that does not match; the valid status request is
    /// 19 UTF-8 bytes.
    /// </summary>
    private static byte[] Frame(int length, string request)
    {
        List<byte> framed = new List<byte>(BitConverter.GetBytes(length));
        framed.AddRange(Encoding.UTF8.GetBytes(request));
        return framed.ToArray();
    }

    private static int Host(string origin, byte[] input, out byte[] output)
    {
        // The origin goes as one quoted argument, and null gives the host no argument at all.
        return Run(Path.Combine(Package, "GHubHost.exe"), origin == null ? "" : "\"" + origin + "\"", input, out output);
    }

    [Fact]
    public void ValidRequestGetsOneFramedReply()
    {
        byte[] output;
        Assert.Equal(0, Host(Origin(), Frame(19, "{\"action\":\"status\"}"), out output));
        Assert.Equal(output.Length - 4, BitConverter.ToInt32(output, 0));
        var reply = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(output, 4, output.Length - 4));
        Assert.Equal(new[] { "state", "message" }, reply.Keys);
    }

    [Fact]
    public void ExtensionKeyGivesTheAllowedOrigin()
    {
        // Chrome and Edge name an extension after the SHA-256 of its key: 32 hex digits written as a to p.
        byte[] hash = SHA256.Create().ComputeHash(Convert.FromBase64String((string)Manifest("Extension/manifest.json")["key"]));
        StringBuilder id = new StringBuilder();
        for (int index = 0; index < 16; index++)
            id.Append((char)('a' + (hash[index] >> 4))).Append((char)('a' + (hash[index] & 15)));
        Assert.Equal("chrome-extension://" + id + "/", Origin());
    }

    [Theory]
    [InlineData("chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/", 19, "{\"action\":\"status\"}")]
    [InlineData(null, 19, "{\"action\":\"status\"}")]
    [InlineData("", 0, "")]
    [InlineData("", 257, "")]
    [InlineData("", 27, "{\"action\":\"status\",\"tab\":1}")]
    [InlineData("", 17, "{\"verb\":\"status\"}")]
    public void RefusedRequestExitsWithoutReply(string origin, int length, string request)
    {
        byte[] output;
        // Attribute arguments must be constants, so an empty origin stands for the real allowed
        // origin read at run time; those cases fail on the frame alone: a zero or 257 length with
        // no body, an extra tab field, or a verb key in place of action.
        Assert.Equal(1, Host(origin == "" ? Origin() : origin, Frame(length, request), out output));
        Assert.Empty(output);
    }
}
