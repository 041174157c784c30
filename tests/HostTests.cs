/*
 * Runs the built exe as a separate process and checks what it does from the outside. The tests
 * cover exit codes for framing faults and for a bad host config, and the echo of ordinary frames
 * with the origin added. They also cover a v1 session that reaches the relay or ends disconnected,
 * and a pair of processes where one receives and the other supports. All of them use the relay
 * started by RelayFixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

// The exe under Mono, started and fed as the browser does.
[Collection("host")]
public class HostTests
{
    [Fact]
    public void FramingEndsWithExitCodes()
    {
        // Closing stdin without sending any frame is a normal end and gives exit code 0.
        using (Host empty = new Host(Host.Origin)) Assert.Equal(0, empty.Exit());
        using (Host cut = new Host(Host.Origin))
        {
            // The prefix declares 10 body bytes but only two follow, so input ends in the middle
            // of a frame and the exe exits with 73.
            cut.Write(new byte[] { 10, 0, 0, 0, 123, 34 });
            Assert.Equal(73, cut.Exit());
        }
        using (Host oversized = new Host(Host.Origin))
        {
            // A prefix of 1048577, one byte over 1 MiB, is enough on its own for exit code 73,
            // with no body sent.
            oversized.Write(BitConverter.GetBytes(1024u * 1024u + 1u));
            Assert.Equal(73, oversized.Exit());
        }
    }

    [Fact]
    public void OtherFramesGoToTheWorkerAndABadHostConfigExits72()
    {
        using (Host host = new Host(Host.Origin))
        {
            // A frame that is not a panel control is answered through the worker. The reply echoes
            // the id and adds the origin given on the command line.
            Dictionary<string, object> reply = host.Ask("{\"id\":\"x\",\"text\":\"hi\"}");
            Assert.Equal("x", reply["id"]);
            Assert.Equal(Host.Origin, reply["origin"]);
            Assert.Equal(0, host.Exit());
        }
        // With this host config in place, the exe exits with 72 once a frame arrives.
        Host.With("valmerel-host.cfg", "C:\\node\nC:\\worker.js\n", delegate
        {
            using (Host host = new Host(Host.Origin))
            {
                host.Write(Host.Frame("{\"id\":\"x\"}"));
                Assert.Equal(72, host.Exit());
            }
        });
    }

    [Fact]
    public void V1StartGoesActiveThroughTheRelayAndEndsWhenItDrops()
    {
        using (Host host = new Host(Host.Origin))
        {
            host.Ask(Host.V1("prepare"));
            // start replies with connecting at once, and active comes only later through the
            // relay, which is why the state is polled.
            Assert.Equal("connecting", Host.State(host.Ask(Host.V1("start"))));
            Host.Until(() => Host.State(host.Ask(Host.V1("status"))) == "active");
            Dictionary<string, object> active = Host.Result(host.Ask(Host.V1("status")));
            // The device id must be 32 lowercase hex characters, and the pairing code four
            // uppercase letters or digits.
            Assert.Matches("^[0-9a-f]{32}$", (string)active["deviceId"]);
            Assert.Matches("^[0-9A-Z]{4}$", (string)active["pairingCode"]);
        }
        // With the relay address set to port 1 on loopback, the session is expected to end with
        // RD_DISCONNECTED as its terminal state.
        Host.With("Valmerel-RD.cfg", "ws://127.0.0.1:1/rd/v1/connect\n", delegate
        {
            using (Host host = new Host(Host.Origin))
            {
                host.Ask(Host.V1("prepare"));
                host.Ask(Host.V1("start"));
                Host.Until(() => Host.State(host.Ask(Host.V1("status"))) == "ended");
                Assert.Equal("RD_DISCONNECTED", Host.Result(host.Ask(Host.V1("status")))["terminalState"]);
            }
        });
    }

    [Fact]
    public void ReceivingHostServesTheSupporterOfASecondHost()
    {
        using (Host receiver = new Host(Host.Origin))
        using (Host supporter = new Host(Host.Origin))
        {
            Assert.Equal("pending", Host.State(receiver.Ask(Host.V2("receive.start"))));
            receiver.Ask(Host.V2("receive.allow"));
            Host.Until(() => Host.State(receiver.Ask(Host.V2("receive.status"))) == "active");
            // Full for 5 minutes must report an expiry between 4.5 and 5 minutes from now, because
            // Status reports the earlier of the chosen minutes and the session's own expiry.
            Dictionary<string, object> full = Host.Result(receiver.Ask(Host.V2("receive.full", new { minutes = 5 })));
            TimeSpan left = DateTime.Parse((string)full["expiresAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) - DateTime.UtcNow;
            Assert.InRange(left.TotalMinutes, 4.5, 5);

            Assert.Equal(true, Host.Result(supporter.Ask(Host.V2("help.availability")))["available"]);
            // The supporter host connects with the device id and pairing code that the receiver
            // reported while it was active.
            Assert.Equal(true, supporter.Ask(Host.V2("help.connect", new { deviceId = full["deviceId"], pairingCode = full["pairingCode"] }))["ok"]);
            Dictionary<string, object> summary = Host.Result(supporter.Ask(Host.V2("help.request")));
            Assert.Equal("ok", summary["status"]);
            Assert.Contains("collectedAt", (Dictionary<string, object>)summary["result"]);

            // The reply to receive.end already reads ended.
            Assert.Equal("ended", Host.State(receiver.Ask(Host.V2("receive.end"))));
        }
    }
}
