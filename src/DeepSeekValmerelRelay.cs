/*
 * Acts as a native messaging host: it reads the first length-prefixed frame from standard input
 * and routes the whole conversation by that frame. Second-protocol frames go to RdPanelHostV2,
 * which may hand back one supporter frame. Panel frames go to RdPanelHost. Anything else,
 * including a handed-back frame, is replayed to a worker started from valmerel-host.cfg, and the
 * two pipes are copied until the worker exits. The exit code shows which stage stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DeepSeekValmerelRelay
{
    /// <summary>
    /// Quotes a value for the usual Windows argument parsing, doubling backslashes only before a
    /// quote or the end and escaping quotes, so C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + Regex.Replace(value, @"(\\*)(""|$)", delegate(Match match)
        {
            string slashes = match.Groups[1].Value;
            return slashes + slashes + (match.Groups[2].Value == "\"" ? @"\""" : "");
        }) + "\"";
    }

    /// <summary>
    /// Copies in 64 KiB chunks and flushes after each write, so no frame waits in a buffer. A
    /// broken or disposed pipe ends the copy. Closing the destination lets the worker see end of
    /// input.
    /// </summary>
    private static void Copy(Stream from, Stream to, bool closeAfter)
    {
        byte[] buffer = new byte[65536];
        try
        {
            int count;
            while ((count = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, count);
                to.Flush();
            }
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        if (!closeAfter) return;
        try { to.Close(); } catch (IOException) { }
    }

    public static int Main(string[] args)
    {
        Stream input = Console.OpenStandardInput();
        byte[] first;
        try { first = RdPanelHost.ReadFrame(input); }
        catch { return 73; }
        if (first == null) return 0;
        if (RdPanelHostV2.IsV2Frame(first))
        {
            byte[] supporterFrame = null;
            try
            {
                RdPanelHostV2.Run(input, Console.OpenStandardOutput(), first, args.Length > 0 ? args[0] : null, delegate(byte[] frame) { supporterFrame = frame; });
            }
            catch { return 73; }
            // With nothing forwarded the V2 conversation is over; a forwarded frame does not match
            // "rd-panel", so it falls through to the worker.
            if (supporterFrame == null) return 0;
            first = supporterFrame;
        }
        if (RdPanelHost.IsPanelFrame(first))
        {
            try { RdPanelHost.Run(input, Console.OpenStandardOutput(), first); return 0; }
            catch { return 73; }
        }

        string[] lines;
        try { lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valmerel-host.cfg"), Encoding.UTF8); }
        catch { return 72; }
        // Requires exactly three absolute drive-letter paths with no quote or wildcard characters;
        // the first two must exist, and the third only goes into the worker's environment.
        if (lines.Length != 3) return 72;
        foreach (string line in lines) if (!Regex.IsMatch(line, @"^[A-Za-z]:\\[^""<>|?*]+$")) return 72;
        string node = lines[0];
        string worker = lines[1];
        string secret = lines[2];
        if (!File.Exists(node) || !File.Exists(worker)) return 72;

        string originArgument = args.Length > 0 && Regex.IsMatch(args[0], @"^chrome-extension://[a-p]{32}/$") ? " " + Quote(args[0]) : "";
        ProcessStartInfo start = new ProcessStartInfo
        {
            FileName = node,
            Arguments = Quote(worker) + originArgument,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false
        };
        start.EnvironmentVariables["DEEPSEEK_VALMEREL_CONFIG"] = secret;

        try
        {
            using (Process child = Process.Start(start))
            {
                if (child == null) return 70;
                // The first frame was already consumed, so it is rebuilt with its native-endian
                // length prefix and sent ahead of the rest of the input.
                byte[] replayed = new byte[4 + first.Length];
                Buffer.BlockCopy(BitConverter.GetBytes((uint)first.Length), 0, replayed, 0, 4);
                Buffer.BlockCopy(first, 0, replayed, 4, first.Length);
                child.StandardInput.BaseStream.Write(replayed, 0, replayed.Length);
                child.StandardInput.BaseStream.Flush();
                // The background thread feeds input to the worker and closes the worker's input at
                // the end. This thread copies the output back without closing standard output.
                new Thread(delegate() { Copy(input, child.StandardInput.BaseStream, true); }) { IsBackground = true }.Start();
                Copy(child.StandardOutput.BaseStream, Console.OpenStandardOutput(), false);
                child.WaitForExit();
                return child.ExitCode;
            }
        }
        catch { return 71; }
    }

}
