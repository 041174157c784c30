/*
 * Serves the second panel protocol for a Chrome extension origin, reusing RdPanelHost's framing.
 * Each checked request is answered here for the availability query and for receive actions, which
 * drive one RdWindowsV2Session. Other help actions are handed as the raw frame to the
 * forwardSupporter callback, after which Run returns without a reply. Supporter help is offered
 * only when a role file enables it. The session is disposed when Run leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class RdPanelHostV2
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = RdPanelHost.MaxFrame };

    internal static bool IsV2Frame(byte[] first)
    {
        try
        {
            Dictionary<string, object> obj = Json.DeserializeObject(new UTF8Encoding(false, true).GetString(first)) as Dictionary<string, object>;
            // Only the exact control "rd-panel-v2" counts, and parse errors give false.
            return obj != null && obj.ContainsKey("control") && (obj["control"] as string) == "rd-panel-v2";
        }
        catch { return false; }
    }

    private static string Config()
    {
        string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valmerel-RD.cfg"), Encoding.UTF8);
        // Accepts one line with no surrounding whitespace; every rejection uses the
        // RD_NOT_CONFIGURED code, and the RelayAddress result is discarded.
        if (lines.Length != 1 || lines[0] != lines[0].Trim()) throw new InvalidOperationException("RD_NOT_CONFIGURED");
        RdWindowsSession.RelayAddress(lines[0], new string('0', 32));
        return lines[0];
    }

    /// <summary>
    /// Returns null for a null dictionary or a missing key, so lookups can be chained; Text also
    /// gives null for non-string values.
    /// </summary>
    private static object Field(Dictionary<string, object> obj, string name)
    {
        object value;
        return obj != null && obj.TryGetValue(name, out value) ? value : null;
    }

    private static string Text(Dictionary<string, object> obj, string key) { return Field(obj, key) as string; }

    /// <summary>
    /// A failed check becomes an InvalidOperationException, and Run returns its message as the
    /// error code.
    /// </summary>
    private static void Need(bool condition, string error) { if (!condition) throw new InvalidOperationException(error); }

    /// <summary>
    /// Reads the role file on every call, so a change takes effect on the next request; any failure
    /// counts as disabled.
    /// </summary>
    private static bool SupporterEnabled(string roleFile)
    {
        try
        {
            if (roleFile == null)
            {
                string[] host = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valmerel-host.cfg"), Encoding.UTF8);
                if (host.Length != 3) return false;
                // By default the role file sits beside the worker named on the second line of
                // valmerel-host.cfg.
                roleFile = Path.Combine(Path.GetDirectoryName(host[1]), "remote-assistance-role.json");
            }
            // Directories and reparse points such as links are refused.
            if ((File.GetAttributes(roleFile) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
            Dictionary<string, object> role = Json.DeserializeObject(File.ReadAllText(roleFile, Encoding.UTF8)) as Dictionary<string, object>;
            object version = Field(role, "schemaVersion");
            // Enabled only when schemaVersion is 1 as an int or long, distribution is "owner", and
            // supporterEnabled is the boolean true.
            return version is int || version is long ? Convert.ToInt64(version) == 1 && Text(role, "distribution") == "owner" && Equals(Field(role, "supporterEnabled"), true) : false;
        }
        catch { return false; }
    }

    internal static void Run(Stream input, Stream output, byte[] first, string origin, Action<byte[]> forwardSupporter = null, string roleFile = null)
    {
        // The origin must be a 32-letter extension origin; here the trailing slash is optional.
        Need(!String.IsNullOrEmpty(origin) && Regex.IsMatch(origin, @"^chrome-extension://[a-p]{32}/?$", RegexOptions.CultureInvariant), "RD_V2_EXTENSION_ORIGIN_REQUIRED");
        RdWindowsV2Session session = null;
        try
        {
            // A frame read error is outside the inner catch, ends the loop, and leaves Run through
            // the finally block.
            for (byte[] frame = first; frame != null; frame = RdPanelHost.ReadFrame(input))
            {
                string id = null;
                try
                {
                    Dictionary<string, object> request = Json.DeserializeObject(new UTF8Encoding(false, true).GetString(frame)) as Dictionary<string, object>;
                    // Allows four or five keys, the fifth being the optional data, and version
                    // must convert to 2.
                    Need(request != null && request.Count >= 4 && request.Count <= 5 && request.ContainsKey("version") && Convert.ToInt32(request["version"]) == 2 && Text(request, "control") == "rd-panel-v2", "RD_V2_REQUEST_INVALID");
                    id = Text(request, "id");
                    string action = Text(request, "action");
                    Need(id != null && Regex.IsMatch(id, @"^[A-Za-z0-9_.:-]{1,128}$") && action != null, "RD_V2_REQUEST_INVALID");
                    Dictionary<string, object> data = Field(request, "data") as Dictionary<string, object>;
                    object result;
                    if (action == "help.availability") result = new { available = SupporterEnabled(roleFile) };
                    else if (action == "help.connect" || action == "help.status" || action == "help.request" || action == "help.disconnect")
                    {
                        // Handing off is allowed only before any receive session exists. The frame
                        // goes out unanswered, and the finally block then has no session to
                        // dispose.
                        Need(SupporterEnabled(roleFile) && forwardSupporter != null, "RD_V2_SUPPORTER_DISABLED");
                        Need(session == null, "RD_V2_ALREADY_STARTED");
                        forwardSupporter(frame);
                        return;
                    }
                    else if (action == "receive.start")
                    {
                        Need(session == null, "RD_V2_ALREADY_STARTED");
                        string relay = Config();
                        RdWindowsV2Session candidate = new RdWindowsV2Session();
                        // A failed start disposes the candidate and leaves session null, so
                        // receive.start can be tried again.
                        try { candidate.Start(relay); session = candidate; }
                        catch { candidate.Dispose(); throw; }
                        result = session.Status();
                    }
                    else if (action == "receive.status") result = session != null ? session.Status() : new { role = "receive", state = "idle" };
                    else if (action == "receive.end") { if (session != null) session.End(); result = session != null ? session.Status() : new { role = "receive", state = "ended" }; }
                    else if (action == "receive.allow") { Need(session != null, "RD_V2_SESSION_UNAVAILABLE"); session.Allow(); result = session.Status(); }
                    else if (action == "receive.reject") { Need(session != null, "RD_V2_SESSION_UNAVAILABLE"); session.Reject(); result = session.Status(); }
                    else if (action == "receive.full") { Need(session != null && data != null && data.Count == 1 && data.ContainsKey("minutes"), "RD_V2_FULL_DURATION_INVALID"); session.Full(Convert.ToInt32(data["minutes"], CultureInfo.InvariantCulture)); result = session.Status(); }
                    else throw new InvalidOperationException("RD_V2_SUPPORTER_DISABLED");
                    RdPanelHost.WriteFrame(output, new { version = 2, id = id, ok = true, result = result });
                }
                catch (Exception ex) { RdPanelHost.WriteFrame(output, new { version = 2, id = id, ok = false, error = new { code = ex is InvalidOperationException ? ex.Message : ex is FileNotFoundException ? "RD_NOT_CONFIGURED" : "RD_V2_NATIVE_FAILURE" } }); }
            }
        }
        finally { if (session != null) session.Dispose(); }
    }
}
