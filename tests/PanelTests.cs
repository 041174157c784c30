/*
 * Runs the v1 and v2 panels and the helper session inside the test process, passing frames through
 * Host.Panel and checking each reply in order. The v1 cases cover replies when the relay config is
 * missing or bad. The helper case covers the signed request protocol that a supporter speaks to
 * the helper over the relay. The v2 cases cover the receive rules and how the role file and the
 * origin gate supporter actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The panels and the helper session in-process, with frames in streams as Main hands them on.
[Collection("host")]
public class PanelTests
{
    private static List<Dictionary<string, object>> V1(params string[] frames)
    {
        // Each call runs a new v1 panel, so no panel state carries over from one call to the next.
        return Host.Panel((input, output, first) => RdPanelHost.Run(input, output, first), frames);
    }

    private static List<Dictionary<string, object>> V2(string roleFile, Action<byte[]> forward, params string[] frames)
    {
        // roleFile and forward go straight to RdPanelHostV2.Run, and forward receives the frames
        // that the panel hands on instead of answering them.
        return Host.Panel((input, output, first) => RdPanelHostV2.Run(input, output, first, Host.Origin, forward, roleFile), frames);
    }

    [Fact]
    public void V1PanelAnswersWithoutARelay()
    {
        Host.With("Valmerel-RD.cfg", null, delegate
        {
            // With the config removed, status before prepare reads idle, start before prepare is
            // refused, and prepare fails as not configured. A request with an extra field is
            // invalid, and end reports RD_ENDED.
            List<Dictionary<string, object>> replies = V1(Host.V1("status"), Host.V1("start"), Host.V1("prepare"), "{\"version\":1,\"control\":\"rd-panel\",\"action\":\"status\",\"id\":\"f\",\"extra\":1}", Host.V1("end"));
            Assert.Equal("idle", Host.State(replies[0]));
            Assert.Equal("RD_PREPARE_REQUIRED", Host.Error(replies[1]));
            Assert.Equal("RD_NOT_CONFIGURED", Host.Error(replies[2]));
            Assert.Equal("RD_REQUEST_INVALID", Host.Error(replies[3]));
            Assert.Equal("ended", Host.State(replies[4]));
            Assert.Equal("RD_ENDED", Host.Result(replies[4])["terminalState"]);
        });
        // Once the config is back in place, prepare succeeds.
        Assert.Equal(true, V1(Host.V1("prepare"))[0]["ok"]);
    }

    [Fact]
    public void V1PrepareRefusesABadRelayConfig()
    {
        // Two relay lines make the config invalid, while a single line whose host is not loopback
        // fails as a bad relay URL.
        Host.With("Valmerel-RD.cfg", "ws://127.0.0.1:47200/rd/v1/connect\nws://127.0.0.1:47200/rd/v1/connect\n", () => Assert.Equal("RD_RELAY_CONFIG_INVALID", Host.Error(V1(Host.V1("prepare"))[0])));
        Host.With("Valmerel-RD.cfg", "ws://192.0.2.1:47200/rd/v1/connect\n", () => Assert.Equal("RELAY_URL_INVALID", Host.Error(V1(Host.V1("prepare"))[0])));
    }

    [Fact]
    public void HelperSignsTheSummaryForTheDerivedSupporterAndRefusesOthers()
    {
        string relay = File.ReadAllText(Path.Combine(Host.Folder, "Valmerel-RD.cfg")).Trim();
        using (RdWindowsSession helper = new RdWindowsSession())
        using (ClientWebSocket supporter = new ClientWebSocket())
        {
            // The task is not awaited: the helper connects in the background while the test waits
            // on IsConnected.
            helper.RunAfterLocalConfirmAsync(relay, null);
            string sessionId, wireDeviceId;
            byte[] key;
            // Derive turns the pairing code and device id into the relay session id, the MAC key
            // and the device id used on the wire. The raw DeviceId is refused in the
            // AUTH_DEVICE_MISMATCH case below.
            RdWindowsSession.Derive(helper.PairingCode, helper.DeviceId, out sessionId, out key, out wireDeviceId);
            Host.Until(() => helper.IsConnected);
            // Joins the helper's relay session in the supporter role.
            supporter.ConnectAsync(new Uri(relay + "?session=" + sessionId + "&role=supporter"), CancellationToken.None).Wait();

            Func<string, string, string, byte[], Dictionary<string, object>> ask = delegate(string requestId, string deviceId, string operation, byte[] signingKey)
            {
                // The body is a JSON string carrying a UTC time to the millisecond. The MAC covers
                // this exact string, so the body travels as a string field and not as a nested
                // object.
                string body = Host.Json.Serialize(new { requestId, deviceId, sessionId, operation, sentAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture), args = new { } });
                byte[] request = Encoding.UTF8.GetBytes(Host.Json.Serialize(new { v = 1, kind = "req", body, mac = Mac(signingKey, "req", body) }));
                supporter.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                byte[] buffer = new byte[8192];
                // A single receive of up to 8192 bytes is taken to be the whole reply.
                int count = supporter.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result.Count;
                Dictionary<string, object> reply = (Dictionary<string, object>)Host.Json.DeserializeObject(Encoding.UTF8.GetString(buffer, 0, count));
                // Every reply must carry a MAC made with the derived key over the kind res and the
                // reply body.
                Assert.Equal(Mac(key, "res", (string)reply["body"]), reply["mac"]);
                return (Dictionary<string, object>)Host.Json.DeserializeObject((string)reply["body"]);
            };
            Dictionary<string, object> summary = ask("r1", wireDeviceId, "diagnostics.getSummary", key);
            Assert.Equal("ok", summary["status"]);
            Assert.Contains("collectedAt", (Dictionary<string, object>)summary["result"]);
            // files.list is refused with SCOPE_DENIED, while the summary operation above is
            // allowed.
            Assert.Equal("SCOPE_DENIED", Host.Error(ask("r2", wireDeviceId, "files.list", key)));
            // Reusing request id r1 is refused even though the first r1 request succeeded.
            Assert.Equal("REQUEST_ALREADY_SENT", Host.Error(ask("r1", wireDeviceId, "diagnostics.getSummary", key)));
            Assert.Equal("AUTH_DEVICE_MISMATCH", Host.Error(ask("r3", helper.DeviceId, "diagnostics.getSummary", key)));
            // A key other than the derived one fails frame authentication.
            Assert.Equal("FRAME_AUTH_FAILED", Host.Error(ask("r4", wireDeviceId, "diagnostics.getSummary", new byte[32])));
        }
    }

    private static string Mac(byte[] key, string kind, string body)
    {
        // The MAC input is the fixed prefix line, then the kind on its own line, then the body. It
        // is hashed with HMAC-SHA256 and base64 encoded.
        using (HMACSHA256 hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("valmerel-rd-v1\n" + kind + "\n" + body)));
    }

    [Fact]
    public void V2ReceiveRules()
    {
        // Allow and reject sent before receive.start have no session to act on.
        List<Dictionary<string, object>> early = V2(null, null, Host.V2("receive.allow"), Host.V2("receive.reject"));
        Assert.Equal("RD_V2_SESSION_UNAVAILABLE", Host.Error(early[0]));
        Assert.Equal("RD_V2_SESSION_UNAVAILABLE", Host.Error(early[1]));

        // Full accepts 1 to 60 minutes, so 0 and 61 both fail. Reject sets rejected and then ends
        // the session, so the later allow finds it ended and does nothing. Status checks rejected
        // first, so both replies read rejected.
        List<Dictionary<string, object>> replies = V2(null, null, Host.V2("receive.start"), Host.V2("receive.start"), Host.V2("receive.full", new { minutes = 0 }), Host.V2("receive.full", new { minutes = 61 }), Host.V2("receive.reject"), Host.V2("receive.allow"));
        Assert.Equal("RD_V2_ALREADY_STARTED", Host.Error(replies[1]));
        Assert.Equal("RD_V2_FULL_DURATION_INVALID", Host.Error(replies[2]));
        Assert.Equal("RD_V2_FULL_DURATION_INVALID", Host.Error(replies[3]));
        Assert.Equal("rejected", Host.State(replies[4]));
        Assert.Equal("rejected", Host.State(replies[5]));

        // Without a relay config, receive.start itself fails.
        Host.With("Valmerel-RD.cfg", null, () => Assert.Equal("RD_NOT_CONFIGURED", Host.Error(V2(null, null, Host.V2("receive.start"))[0])));
    }

    [Fact]
    public void V2SupporterActionsFollowTheRoleFile()
    {
        string role = Path.GetTempFileName();
        try
        {
            // A missing role file makes the supporter unavailable, and help.connect is refused.
            List<Dictionary<string, object>> disabled = V2(role + ".missing", frame => { }, Host.V2("help.availability"), Host.V2("help.connect"));
            Assert.Equal(false, Host.Result(disabled[0])["available"]);
            Assert.Equal("RD_V2_SUPPORTER_DISABLED", Host.Error(disabled[1]));

            File.WriteAllText(role, "{\"schemaVersion\": 2, \"distribution\": \"owner\", \"supporterEnabled\": true}");
            // With schemaVersion 2, the role file does not make the supporter available.
            Assert.Equal(false, Host.Result(V2(role, frame => { }, Host.V2("help.availability"))[0])["available"]);

            File.WriteAllText(role, "{\"schemaVersion\": 1, \"distribution\": \"owner\", \"supporterEnabled\": true}");
            byte[] forwarded = null;
            // With schemaVersion 1 the supporter is available. Only the availability request gets
            // a reply, and the last frame handed to forward is the connect frame, byte for byte.
            List<Dictionary<string, object>> enabled = V2(role, frame => forwarded = frame, Host.V2("help.availability"), Host.V2("help.connect"), Host.V2("help.status"));
            Assert.Equal(true, Host.Result(enabled[0])["available"]);
            Assert.Single(enabled);
            Assert.Equal(Host.V2("help.connect"), Encoding.UTF8.GetString(forwarded));

            // A receive session already started in the same panel blocks help.connect.
            Assert.Equal("RD_V2_ALREADY_STARTED", Host.Error(V2(role, frame => { }, Host.V2("receive.start"), Host.V2("help.connect"))[1]));
        }
        finally { File.Delete(role); }

        // Calling Run with a null origin makes it throw instead of replying.
        InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => RdPanelHostV2.Run(new MemoryStream(), new MemoryStream(), Encoding.UTF8.GetBytes(Host.V2("help.availability")), null));
        Assert.Equal("RD_V2_EXTENSION_ORIGIN_REQUIRED", refused.Message);
    }
}
