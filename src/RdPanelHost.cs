/*
 * Serves the first panel protocol over length-prefixed JSON frames: ReadFrame and WriteFrame
 * handle the framing, and Run answers each request with one reply frame until input ends. A
 * request may load the relay address from Valmerel-RD.cfg, start one RdWindowsSession, end it, or
 * ask for status. Each reply carries the request id and either a derived state or an error code.
 * Any session still open when Run leaves is ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class RdPanelHost
{
    /// <summary>
    /// Inbound frame limit; WriteFrame holds replies to half of this.
    /// </summary>
    internal const int MaxFrame = 1024 * 1024;
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = MaxFrame };

    /// <summary>
    /// Returns null only when input ends cleanly before a prefix. A length over 1 MiB, or a stream
    /// ending inside a frame, throws. The prefix uses the machine's byte order, as WriteFrame does.
    /// </summary>
    internal static byte[] ReadFrame(Stream input)
    {
        byte[] prefix = new byte[4];
        if (!ReadExactly(input, prefix)) return null;
        uint length = BitConverter.ToUInt32(prefix, 0);
        if (length > MaxFrame) throw new InvalidOperationException("FRAME_TOO_LARGE");
        byte[] frame = new byte[length];
        if (!ReadExactly(input, frame)) throw new EndOfStreamException();
        return frame;
    }

    /// <summary>
    /// False means not one byte arrived; a partial read throws, and an empty array succeeds at
    /// once.
    /// </summary>
    private static bool ReadExactly(Stream input, byte[] bytes)
    {
        int offset = 0;
        while (offset < bytes.Length)
        {
            int count = input.Read(bytes, offset, bytes.Length - offset);
            if (count == 0)
            {
                if (offset == 0) return false;
                throw new EndOfStreamException();
            }
            offset += count;
        }
        return true;
    }

    internal static bool IsPanelFrame(byte[] bytes)
    {
        try
        {
            // The strict decoder throws on invalid UTF-8, which, like any parse failure, yields
            // false.
            Dictionary<string, object> request = Json.DeserializeObject(new UTF8Encoding(false, true).GetString(bytes)) as Dictionary<string, object>;
            object control;
            return request != null && request.TryGetValue("control", out control) && control is string && (string)control == "rd-panel";
        }
        catch { return false; }
    }

    internal static void WriteFrame(Stream output, object value)
    {
        byte[] bytes = new UTF8Encoding(false, true).GetBytes(Json.Serialize(value));
        // The size check comes before any write, so an oversized reply leaves no partial frame on
        // the pipe.
        if (bytes.Length > 512 * 1024) throw new InvalidOperationException("FRAME_TOO_LARGE");
        byte[] prefix = BitConverter.GetBytes((uint)bytes.Length);
        output.Write(prefix, 0, prefix.Length);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    private static string Config()
    {
        string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valmerel-RD.cfg"), Encoding.UTF8);
        // Accepts exactly one non-blank line with no surrounding whitespace. The RelayAddress
        // result is discarded, so only an exception from that call has any effect.
        if (lines.Length != 1 || String.IsNullOrWhiteSpace(lines[0]) || lines[0] != lines[0].Trim()) throw new InvalidOperationException("RD_RELAY_CONFIG_INVALID");
        RdWindowsSession.RelayAddress(lines[0], new string('0', 32));
        return lines[0];
    }

    internal static void Run(Stream input, Stream output, byte[] first)
    {
        RdWindowsSession session = null;
        string configuredRelay = null;
        System.Threading.Tasks.Task sessionTask = null;
        string terminalState = null;
        try
        {
            // A read error from ReadFrame is outside the inner catch, so it leaves Run through the
            // finally block.
            for (byte[] frame = first; frame != null; frame = ReadFrame(input))
            {
                string id = null;
                string action = null;
                try
                {
                    Dictionary<string, object> request = Json.DeserializeObject(new UTF8Encoding(false, true).GetString(frame)) as Dictionary<string, object>;
                    object version, control, operation, requestId;
                    // Needs exactly four keys: integer version 1, control "rd-panel", a string
                    // action, and an id of 1 to 128 characters; any extra key fails.
                    if (request == null || request.Count != 4 || !request.TryGetValue("version", out version) || !(version is int) || (int)version != 1 || !request.TryGetValue("control", out control) || !(control is string) || (string)control != "rd-panel" || !request.TryGetValue("action", out operation) || !(operation is string) || !request.TryGetValue("id", out requestId) || !(requestId is string) || ((string)requestId).Length > 128 || ((string)requestId).Length == 0) throw new InvalidOperationException("RD_REQUEST_INVALID");
                    id = (string)requestId;
                    action = (string)operation;
                    if (action == "prepare") configuredRelay = Config();
                    else if (action == "start")
                    {
                        // start needs an earlier prepare, and repeated starts while a session
                        // exists change nothing.
                        if (configuredRelay == null) throw new InvalidOperationException("RD_PREPARE_REQUIRED");
                        if (session == null)
                        {
                            session = new RdWindowsSession();
                            sessionTask = session.RunAfterLocalConfirmAsync(configuredRelay, null);
                        }
                    }
                    else if (action == "end")
                    {
                        if (session != null) { session.End(); session = null; }
                        // Clearing the relay means another prepare is needed before the next
                        // start.
                        configuredRelay = null;
                        terminalState = "RD_ENDED";
                    }
                    else if (action != "status") throw new InvalidOperationException("RD_REQUEST_INVALID");

                    // A finished session task means the connection is gone, so the session is
                    // dropped and reported as RD_DISCONNECTED.
                    if (session != null && sessionTask != null && sessionTask.IsCompleted) { session.End(); session = null; terminalState = "RD_DISCONNECTED"; }
                    bool active = session != null && session.IsConnected;
                    DateTime? expiresAt = session != null ? session.ExpiresAt : null;
                    // The state is chosen in this order: active when connected, connecting while a
                    // session exists, ended once a terminal state was recorded, otherwise idle.
                    // For example, after end the reply is ended with terminalState RD_ENDED.
                    // Device id and pairing code appear only when active.
                    WriteFrame(output, new { version = 1, id, ok = true, result = new { state = active ? "active" : session != null ? "connecting" : terminalState != null ? "ended" : "idle", deviceId = active ? session.DeviceId : null, pairingCode = active ? session.PairingCode : null, expiresAt = expiresAt.HasValue ? expiresAt.Value.ToString("o", CultureInfo.InvariantCulture) : null, helperCapabilities = new[] { "diagnostics.getSummary" }, terminalState } });
                }
                catch (Exception ex)
                {
                    // The id stays null if the request failed before it was read, and
                    // InvalidOperationException messages pass through as codes.
                    WriteFrame(output, new { version = 1, id, ok = false, error = new { code = ex is FileNotFoundException ? "RD_NOT_CONFIGURED" : ex is InvalidOperationException ? ex.Message : "RD_NATIVE_FAILURE" } });
                }
            }
        }
        finally { if (session != null) session.End(); }
    }
}
