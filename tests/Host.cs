using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Starts the built exe under Mono in its own folder, as the browser does, and speaks frames to it;
// also runs the panels in-process with frames in streams, as Main hands them on.
internal sealed class Host : IDisposable
{
    internal const string Origin = "chrome-extension://abcdefghijklmnopabcdefghijklmnop/";
    internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private readonly Process process;

    internal Host(string arguments)
    {
        // The working directory is the build output folder, so the exe finds its config files
        // there. Stdin and stdout are redirected because they carry the frames.
        process = Process.Start(new ProcessStartInfo("mono", "DeepSeekValmerelRelay.exe " + arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
    }

    internal void Write(byte[] bytes)
    {
        // Raw bytes are written so tests can also send truncated or oversized frames, and the
        // flush makes them reach the child at once.
        process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        process.StandardInput.BaseStream.Flush();
    }

    internal Dictionary<string, object> Ask(string json)
    {
        Write(Frame(json));
        // Blocks until the child writes one whole reply frame, so each Ask pairs one request with
        // the next reply.
        return Parse(RdPanelHost.ReadFrame(process.StandardOutput.BaseStream));
    }

    internal int Exit()
    {
        // Closing stdin gives the child the end of its input, after which it exits and its exit
        // code can be read.
        process.StandardInput.Close();
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }

    internal static byte[] Frame(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[4 + body.Length];
        // The length prefix is the body's byte count in BitConverter order, which is little-endian
        // on usual hosts. For example, "{}" becomes 2,0,0,0 followed by the two body bytes.
        Buffer.BlockCopy(BitConverter.GetBytes((uint)body.Length), 0, frame, 0, 4);
        Buffer.BlockCopy(body, 0, frame, 4, body.Length);
        return frame;
    }

    internal static Dictionary<string, object> Parse(byte[] frame) { return (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(frame)); }

    internal static Dictionary<string, object> Result(Dictionary<string, object> reply) { return (Dictionary<string, object>)reply["result"]; }

    internal static string State(Dictionary<string, object> reply) { return (string)Result(reply)["state"]; }

    internal static string Error(Dictionary<string, object> reply) { return (string)((Dictionary<string, object>)reply["error"])["code"]; }

    internal static string V1(string action) { return Json.Serialize(new { version = 1, control = "rd-panel", action, id = action }); }

    internal static string V2(string action, object data = null)
    {
        Dictionary<string, object> frame = new Dictionary<string, object> { { "version", 2 }, { "control", "rd-panel-v2" }, { "action", action }, { "id", action } };
        if (data != null) frame["data"] = data;
        return Json.Serialize(frame);
    }

    internal static List<Dictionary<string, object>> Panel(Action<Stream, Stream, byte[]> run, params string[] frames)
    {
        MemoryStream input = new MemoryStream(), output = new MemoryStream();
        // The loop starts at 1 because the first frame goes to run as unframed bytes, as Main
        // hands it on after reading it; only the remaining frames are framed into input.
        for (int i = 1; i < frames.Length; i++)
        {
            byte[] bytes = Frame(frames[i]);
            input.Write(bytes, 0, bytes.Length);
        }
        input.Position = 0;
        run(input, output, Encoding.UTF8.GetBytes(frames[0]));
        output.Position = 0;
        List<Dictionary<string, object>> replies = new List<Dictionary<string, object>>();
        // Reads replies until ReadFrame returns null at the end of the output stream.
        for (byte[] frame; (frame = RdPanelHost.ReadFrame(output)) != null; ) replies.Add(Parse(frame));
        return replies;
    }

    // Puts content (null: nothing) in place of a file in the exe's folder while body runs.
    internal static void With(string name, string content, Action body)
    {
        string path = Path.Combine(Folder, name);
        // A null here records that no file existed, so Put deletes the file again afterwards.
        string before = File.Exists(path) ? File.ReadAllText(path) : null;
        Put(path, content);
        // The finally restores the file even when an assertion inside body throws, so later tests
        // see the folder as it was.
        try { body(); }
        finally { Put(path, before); }
    }

    private static void Put(string path, string content) { if (content == null) File.Delete(path); else File.WriteAllText(path, content); }

    internal static void Until(Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, about ten seconds in all, then asserts once more so
        // that a timeout fails the test.
        for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }
}

// The relay stand-in and the drive stand-in in the exe's folder, for every test class.
public sealed class RelayFixture : IDisposable
{
    private readonly Process relay;

    public RelayFixture()
    {
        // The stubs folder is four levels above the build output folder.
        string stubs = Path.GetFullPath(Path.Combine(Host.Folder, "../../../../stubs"));
        // drive.sh is given the exe folder and must finish before the relay starts.
        Process.Start("bash", "\"" + stubs + "/drive.sh\" \"" + Host.Folder + "\"").WaitForExit();
        relay = Process.Start(new ProcessStartInfo("node", "relay.js") { WorkingDirectory = stubs, UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the relay prints its first line, so no test starts before that.
        relay.StandardOutput.ReadLine();
    }

    public void Dispose() { if (!relay.HasExited) relay.Kill(); }
}

/// <summary>
/// Every class marked with the "host" collection shares one RelayFixture, and xUnit runs those
/// classes one at a time.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<RelayFixture> { }
