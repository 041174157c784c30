/*
 * Runs a one-shot helper session over a WebSocket relay that lasts at most one hour. Every
 * incoming request frame must carry an HMAC-SHA256 tag, and every reply is tagged the same way.
 * The constructor draws a random device id and a four-character pairing code, and Derive turns the
 * pair into a session id, the MAC key and the device id expected on the wire.
 * RunAfterLocalConfirmAsync starts the hour, connects, reassembles whole text messages and hands
 * each to HandleFrame. HandleFrame verifies the frame through Open, checks ids, scope and replay,
 * and answers through Response and Seal. Session state is read and changed under one lock, and End
 * runs when the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class RdWindowsSession : IDisposable {
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// Placed before the frame kind and a newline ahead of each body before tagging, so a request
    /// tag cannot verify as a reply tag.
    /// </summary>
    private const string Prefix = "valmerel-rd-v1\n";
    private readonly object gate = new object();
    private readonly byte[] key;
    /// <summary>
    /// Request ids that passed every earlier check; a repeat is refused for the rest of the
    /// session.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Fires one hour after start or when End runs, cancelling pending connect, receive and send
    /// calls.
    /// </summary>
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1048576 };
    private ClientWebSocket socket;
    /// <summary>
    /// Set once at start; it fixes the one-hour expiry, and its presence blocks a second start.
    /// </summary>
    private DateTime? issuedAt;
    private bool ended;
    private bool connected;
    internal readonly string DeviceId;
    internal readonly string WireDeviceId;
    internal readonly string PairingCode;
    internal readonly string SessionId;
    /// <summary>
    /// True only after the socket connected, before End, and within an hour of the start.
    /// </summary>
    internal bool IsConnected { get { lock (gate) return connected && !ended && issuedAt.HasValue && DateTime.UtcNow < issuedAt.Value.AddHours(1); } }
    internal DateTime? ExpiresAt { get { lock (gate) return issuedAt?.AddHours(1); } }
    /// <summary>
    /// Derive needs the device id as 32 lowercase hex characters, which Hex of 16 bytes yields.
    /// </summary>
    internal RdWindowsSession() {
        var b = new byte[16];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        DeviceId = Hex(b); PairingCode = NewPairingCode();
        Derive(PairingCode, DeviceId, out SessionId, out key, out WireDeviceId);
    }
    /// <summary>
    /// Example: random bytes 71 and 200 give 71 &amp; 31 = 7 and 200 &amp; 31 = 8, so the symbols
    /// '7' and '8'.
    /// </summary>
    internal static string NewPairingCode() {
        var c = new char[4]; var b = new byte[4];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        for (int i = 0; i < 4; i++) c[i] = Alphabet[b[i] & 31];
        return new string(c);
    }
    /// <summary>
    /// Example: "ab-1o" drops the dash, upper-cases to "AB1O" and maps O to 0, giving "AB10". Any
    /// character above 127, any symbol outside the alphabet, or a length other than 4 after
    /// stripping throws.
    /// </summary>
    private static string Normalize(string code) {
        if (code == null) throw new InvalidOperationException("PAIRING_CODE_INVALID");
        var s = new StringBuilder();
        foreach (char original in code) {
            if (original == ' ' || original == '-') continue; if (original > 127) throw new InvalidOperationException("PAIRING_CODE_INVALID");
            char u = char.ToUpperInvariant(original);
            char c = u == 'O' ? '0' : ((u == 'I' || u == 'L') ? '1' : u);
            if (Alphabet.IndexOf(c) < 0) throw new InvalidOperationException("PAIRING_CODE_INVALID");
            s.Append(c);
        }
        if (s.Length != 4) throw new InvalidOperationException("PAIRING_CODE_INVALID");
        return s.ToString();
    }
    private static byte[] Mac(byte[] keyBytes, byte[] payload) {
        using (var h = new HMACSHA256(keyBytes)) return h.ComputeHash(payload);
    }
    /// <summary>
    /// Computes only the first expand block, HMAC(prk, info followed by byte 1), and truncates it.
    /// Count must therefore be at most 32, or Array.Copy throws.
    /// </summary>
    private static byte[] Expand(byte[] prk, string info, int count) {
        var input = new byte[Encoding.ASCII.GetByteCount(info) + 1]; Encoding.ASCII.GetBytes(info, 0, info.Length, input, 0); input[input.Length - 1] = 1;
        var t = Mac(prk, input); var output = new byte[count]; Array.Copy(t, output, count); return output;
    }
    private static string Hex(byte[] input) { var s = new StringBuilder(input.Length * 2); foreach (byte b in input) s.Append(b.ToString("x2", CultureInfo.InvariantCulture)); return s.ToString(); }
    /// <summary>
    /// Both sides must run this with the same code and device id to agree on the session id, the
    /// 32-byte MAC key and the wire device id. Any change to the labels or byte order breaks
    /// pairing.
    /// </summary>
    internal static void Derive(string code, string deviceId, out string sessionId, out byte[] macKey, out string wireDeviceId) {
        if (deviceId == null || deviceId.Length != 32) throw new InvalidOperationException("DEVICE_ID_INVALID");
        var local = new byte[16];
        // Only lowercase hex passes, so an id in uppercase is rejected rather than parsed.
        for (int i = 0; i < 16; i++) { string two = deviceId.Substring(i*2, 2); foreach (char c in two) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new InvalidOperationException("DEVICE_ID_INVALID"); local[i] = byte.Parse(two, NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
        var message = Encoding.ASCII.GetBytes(Normalize(code)); var material = new byte[local.Length + message.Length];
        Array.Copy(local, material, local.Length); Array.Copy(message, 0, material, local.Length, message.Length);
        // The fixed label is the HMAC key over the 16 device bytes followed by the normalized code
        // bytes. Each output is then expanded from this under its own info label.
        var prk = Mac(Encoding.ASCII.GetBytes("valmerel-rd-v1-device-binding"), material);
        sessionId = Hex(Expand(prk, "session-id", 16)); macKey = Expand(prk, "mac-key", 32); wireDeviceId = Hex(Expand(prk, "wire-device-id", 16));
    }
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input. Decoding bad UTF-8 raises
    /// DecoderFallbackException, which the receive loop catches.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private static bool UnicodeOk(string s) {
        if (s == null) return false;
        for (int i = 0; i < s.Length; i++) {
            if (char.IsLowSurrogate(s[i])) return false;
            if (char.IsHighSurrogate(s[i])) { if (++i == s.Length || !char.IsLowSurrogate(s[i])) return false; }
        }
        return true;
    }
    /// <summary>
    /// Walks objects and arrays recursively. Numbers, booleans and null pass unchanged.
    /// </summary>
    private static bool TreeOk(object value) {
        if (value is string) return UnicodeOk((string)value);
        if (value is Dictionary<string, object>) foreach (var item in (Dictionary<string, object>)value) { if (!UnicodeOk(item.Key) || !TreeOk(item.Value)) return false; }
        if (value is object[]) foreach (var item in (object[])value) if (!TreeOk(item)) return false;
        return true;
    }
    private static string Field(Dictionary<string, object> obj, string field) { object value; return obj != null && obj.TryGetValue(field, out value) ? value as string : null; }
    /// <summary>
    /// Visits every byte whatever the position of the first difference; only a length mismatch
    /// returns early.
    /// </summary>
    private static bool ConstantEqual(byte[] a, byte[] b) { if (a.Length != b.Length) return false; int diff = 0; for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i]; return diff == 0; }
    private string Stamp() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
    /// <summary>
    /// The signed text is the prefix, then the kind, then a newline, then the body. For kind "res"
    /// it is "valmerel-rd-v1\nres\n" + body.
    /// </summary>
    private string Sign(string kind, string body) { return Convert.ToBase64String(Mac(key, Utf8.GetBytes(Prefix + kind + "\n" + body))); }
    private string Seal(string body) { if (!UnicodeOk(body)) throw new InvalidOperationException("FRAME_AUTH_FAILED"); return json.Serialize(new Dictionary<string, object> { { "v", 1 }, { "kind", "res" }, { "body", body }, { "mac", Sign("res", body) } }); }
    /// <summary>
    /// The deserializer can yield the number 1 as any of these numeric types, so each is accepted.
    /// </summary>
    private static bool IsVersionOne(object value) {
        return value is int && ((int)value) == 1 || value is long && ((long)value) == 1L || value is double && ((double)value) == 1.0 || value is decimal && ((decimal)value) == 1m;
    }
    private Dictionary<string, object> Open(string frame) {
        try {
            var outer = json.DeserializeObject(frame) as Dictionary<string, object>;
            if (outer == null || !outer.ContainsKey("v") || !IsVersionOne(outer["v"]) || Field(outer, "kind") != "req") throw new Exception();
            var body = Field(outer, "body"); var mac = Field(outer, "mac");
            // A 32-byte tag in Base64 is exactly 44 characters ending in one '='.
            if (!UnicodeOk(body) || mac == null || mac.Length != 44 || !mac.EndsWith("=", StringComparison.Ordinal)) throw new Exception();
            var tag = Convert.FromBase64String(mac); var expected = Mac(key, Utf8.GetBytes(Prefix + "req\n" + body));
            // Re-encoding the decoded tag must reproduce the text, which rejects other spellings
            // of the same bytes.
            if (!ConstantEqual(tag, expected) || Convert.ToBase64String(tag) != mac) throw new Exception();
            // The body is parsed only after its tag matched, and then it must be a JSON object
            // whose strings all pass UnicodeOk.
            var args = json.DeserializeObject(body) as Dictionary<string, object>; if (args == null || !TreeOk(args)) throw new Exception();
            return args;
        } catch { throw new InvalidOperationException("FRAME_AUTH_FAILED"); }
    }
    internal static Uri RelayAddress(string configured, string session) {
        Uri source;
        if (!Uri.TryCreate(configured, UriKind.Absolute, out source) || (source.Scheme != "wss" && (source.Scheme != "ws" || !source.IsLoopback)) || source.AbsolutePath != "/rd/v1/connect" || source.Query.Length != 0 || source.Fragment.Length != 0 || source.UserInfo.Length != 0) throw new InvalidOperationException("RELAY_URL_INVALID");
        return new UriBuilder(source) { Query = "session=" + session + "&role=helper" }.Uri;
    }
    internal async Task RunAfterLocalConfirmAsync(string relay, Action onConnected) {
        // A second call, or a call after End, throws because issuedAt is already set or the
        // session has ended.
        lock (gate) { if (ended || issuedAt.HasValue) throw new InvalidOperationException("CONSENT_INACTIVE"); issuedAt = DateTime.UtcNow; stop.CancelAfter(TimeSpan.FromHours(1)); socket = new ClientWebSocket(); }
        try {
            // Rechecked after connecting because End or expiry can happen during the connect. The
            // callback runs outside the lock.
            await socket.ConnectAsync(RelayAddress(relay, SessionId), stop.Token); lock (gate) { if (ended || DateTime.UtcNow >= issuedAt.Value.AddHours(1)) return; connected = true; } if (onConnected != null) onConnected();
            while (!stop.IsCancellationRequested) {
                // A message must fit in 8192 bytes; one that would go past this ends the session
                // instead of growing the buffer.
                var bytes = new byte[8192]; int count = 0; WebSocketReceiveResult result;
                do {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(bytes, count, bytes.Length - count), stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // A binary message, or an empty fragment that is not the last one, ends the
                    // session.
                    if (result.MessageType != WebSocketMessageType.Text || (result.Count == 0 && !result.EndOfMessage)) return;
                    count += result.Count; if (count >= bytes.Length && !result.EndOfMessage) return;
                } while (!result.EndOfMessage);
                var reply = HandleFrame(Utf8.GetString(bytes, 0, count));
                // The reply is encoded before the lock is taken, and expiry is checked again just
                // before sending.
                if (reply != null) { var encoded = Utf8.GetBytes(reply); lock (gate) { if (ended || DateTime.UtcNow >= issuedAt.Value.AddHours(1)) return; } await socket.SendAsync(new ArraySegment<byte>(encoded), WebSocketMessageType.Text, true, stop.Token); }
            }
        } catch (OperationCanceledException) {
        } catch (WebSocketException) {
        } catch (InvalidOperationException) {
        } catch (DecoderFallbackException) {
        } finally { End(); }
    }
    /// <summary>
    /// Returns null once the session has ended or expired, and the caller then sends nothing. The
    /// whole check runs under the lock, so replay tracking is serialized.
    /// </summary>
    internal string HandleFrame(string frame) {
        lock (gate) {
            if (ended || !issuedAt.HasValue || DateTime.UtcNow >= issuedAt.Value.AddHours(1)) return null;
            Dictionary<string, object> frameObject;
            // Because the frame failed verification, its request id is unknown and the error
            // carries null.
            try { frameObject = Open(frame); } catch { return Response(null, "error", "FRAME_AUTH_FAILED", null); }
            string requestId = Field(frameObject, "requestId"), deviceId = Field(frameObject, "deviceId"), sessionId = Field(frameObject, "sessionId"), operation = Field(frameObject, "operation"), sentAt = Field(frameObject, "sentAt");
            object rawArgs; DateTime parsed;
            // sentAt must match the millisecond UTC format exactly, and args must be a JSON
            // object.
            if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(sessionId) || sessionId.Length != 32 || !frameObject.TryGetValue("args", out rawArgs) || !(rawArgs is Dictionary<string, object>) || string.IsNullOrEmpty(operation) || sentAt == null || !DateTime.TryParseExact(sentAt, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return Response(requestId, "error", "FRAME_AUTH_FAILED", null);
            // A session id mismatch gets the generic auth error; a wrong device id gets its own
            // code.
            if (sessionId != SessionId) return Response(requestId, "error", "FRAME_AUTH_FAILED", null); if (deviceId != WireDeviceId) return Response(requestId, "error", "AUTH_DEVICE_MISMATCH", null);
            if (operation != "diagnostics.getSummary") return Response(requestId, "error", "SCOPE_DENIED", null);
            // The id is recorded only after scope is granted, so frames rejected earlier do not
            // use it up.
            if (!seen.Add(requestId)) return Response(requestId, "error", "REQUEST_ALREADY_SENT", null);
            var arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // Maps the AMD64, ARM64 and x86 values; anything else, including an unset variable,
            // becomes "unavailable".
            string architecture = arch == "AMD64" ? "x64" : arch == "ARM64" ? "arm64" : arch == "x86" ? "x86" : "unavailable";
            var result = new Dictionary<string, object> { { "productVersion", "unavailable" }, { "osFamily", Environment.OSVersion.Platform == PlatformID.Win32NT ? "Windows" : "unavailable" }, { "arch", architecture }, { "collectedAt", Stamp() } };
            return Response(requestId, "ok", null, result);
        }
    }
    /// <summary>
    /// Every reply repeats the wire device id and session id. Error is either null or an object
    /// holding only the code.
    /// </summary>
    private string Response(string requestId, string status, string error, object result) { var r = new Dictionary<string, object> { { "requestId", requestId }, { "deviceId", WireDeviceId }, { "sessionId", SessionId }, { "collectedAt", Stamp() }, { "status", status }, { "result", result }, { "error", error == null ? null : new Dictionary<string, object> { { "code", error } } } }; return Seal(json.Serialize(r)); }
    /// <summary>
    /// Calling it more than once is harmless; after the first call, IsConnected is false and the
    /// socket is aborted.
    /// </summary>
    internal void End() { lock (gate) { if (ended) return; ended = true; connected = false; stop.Cancel(); if (socket != null) socket.Abort(); } }
    public void Dispose() { End(); }
}
