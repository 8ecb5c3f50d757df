/*
 * Tests board weather sync over Photon, from end-to-end host runs down to WeatherPacket byte
 * layouts and WeatherSyncSession rules. Packets start with a fixed header, then the board GUID,
 * then either four zero bytes for a request or a revision and state for a snapshot; readers reject
 * any field out of range. Sessions accept snapshots only from rostered GMs, checking revisions per
 * GM. Players request with backoff until they are answered, and only one GM answers requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TSDynamicWeatherEffects.Tests;

public sealed class SyncTests : HostTests
{
    private static readonly Guid Id = Guid.Parse(Board);
    private static readonly WeatherState Snow = new(WeatherKind.Snow, Intensity.Moderate, WindStrength.Breeze);

    private static byte[] Snap(WeatherKind mode, uint revision) =>
        WeatherPacket.EncodeSnapshot(Id, revision, new WeatherState(mode, Intensity.Moderate, WindStrength.Breeze), false);

    /// <summary>
    /// Events with null TargetActors went to the whole room, so this picks the latest broadcast.
    /// </summary>
    private static byte[] LastBroadcast() => (byte[])PhotonNetwork.Sent.Last(e => e.TargetActors is null).Content;

    private static Func<int, byte[], bool> Record(List<(int Target, byte[] Packet)> sent) =>
        (target, packet) => { sent.Add((target, packet)); return true; };

    [Fact]
    public void GmWeatherChangeIsBroadcastWithAHigherRevision()
    {
        var host = OnBoard();
        host.Execute("room 1 2:player");
        host.Frames(3);
        // Joining as actor 1 with a player present is enough for a first snapshot to be broadcast;
        // its revision is the baseline.
        Assert.True(WeatherPacket.TryReadSnapshot(LastBroadcast(), Id, out var before, out _, out _));

        host.Execute("click Rain");
        host.Frames(10);

        Assert.True(WeatherPacket.TryReadSnapshot(LastBroadcast(), Id, out var after, out var state, out _));
        Assert.Equal(WeatherKind.Rain, state.Mode);
        Assert.True(after > before);
    }

    [Fact]
    public void PlayerRequestsWeatherFromTheGmAndShowsItsSnapshot()
    {
        var host = OnBoard(gm: false);
        host.Execute("room 2 1:gm");
        host.Execute("run 2");
        Assert.NotEmpty(PhotonNetwork.Sent);
        Assert.All(PhotonNetwork.Sent, e =>
        {
            // As a player, every event sent is a weather request addressed only to GM actor 1.
            Assert.Equal((WeatherPacket.EventCode, 1), (e.Code, Assert.Single(e.TargetActors)));
            Assert.True(WeatherPacket.TryReadRequest((byte[])e.Content, Id));
        });

        host.Execute("receive 1 " + Convert.ToHexString(WeatherPacket.EncodeSnapshot(Id, 5, Snow, false)));
        host.Frames(1);

        var shown = host.Execute("show");
        Assert.Contains("Active Board Weather:  Snow  •  Moderate  •  Breeze Wind", shown);
        Assert.Contains("Synchronized with the Game Master.", shown);
    }

    [Fact]
    public void APlayerWhoLeavesTheRoomForgetsItsSyncAndRequestsAgainOnRejoining()
    {
        var host = OnBoard(gm: false);
        host.Execute("room 2 1:gm");
        host.Execute("receive 1 " + Convert.ToHexString(Snap(WeatherKind.Rain, 5)));
        host.Frames(2);
        host.Execute("room off");
        host.Frames(2);
        // Leaving the room drops the player's synced state, and the panel goes back to the message
        // for players.
        Assert.Contains("Only the Game Master can change weather.", host.Execute("show"));

        host.Execute("room 4 1:gm");
        host.Frames(2);
        Assert.Contains(PhotonNetwork.Sent, e => WeatherPacket.TryReadRequest((byte[])e.Content, Id));
        // Revision 2 is lower than the 5 seen before leaving, yet it is shown, so the revision
        // record was forgotten with the room.
        host.Execute("receive 1 " + Convert.ToHexString(Snap(WeatherKind.Snow, 2)));
        host.Frames(1);
        Assert.Contains("Active Board Weather:  Snow", host.Execute("show"));
    }

    [Fact]
    public void PacketsHaveTheDocumentedLayoutAndRoundTrip()
    {
        var state = new WeatherState(WeatherKind.Rain, Intensity.Heavy, WindStrength.Gale, true, false, false, true);
        var snap = WeatherPacket.EncodeSnapshot(Id, 77, state, true);
        var request = WeatherPacket.EncodeRequest(Id);
        var guid = Convert.ToHexString(Id.ToByteArray());

        // Layout: four header bytes, version 01, type 02, the snapNow flag 01, the 16-byte GUID,
        // revision 77 little-endian as 4D000000, the mode, intensity and wind bytes 01 02 02, then
        // the four booleans packed as bits 0 and 3, which gives 09.
        Assert.Equal("54535457010201" + guid + "4D00000001020209", Convert.ToHexString(snap));
        // A request has type 01, flag 00, and four zero bytes where a snapshot carries its
        // revision.
        Assert.Equal("54535457010100" + guid + "00000000", Convert.ToHexString(request));
        Assert.True(WeatherPacket.TryReadSnapshot(snap, Id, out var revision, out var read, out var snapNow));
        Assert.Equal((77u, state, true), (revision, read, snapNow));
        Assert.True(WeatherPacket.TryReadRequest(request, Id));

        Assert.False(WeatherPacket.TryReadSnapshot(request, Id, out _, out _, out _));
        Assert.False(WeatherPacket.TryReadRequest(snap, Id));
        // Snapshots must be exactly 31 bytes and requests exactly 27, so both the truncated and
        // the padded forms fail.
        Assert.False(WeatherPacket.TryReadSnapshot(snap[..30], Id, out _, out _, out _));
        Assert.False(WeatherPacket.TryReadRequest(request.Append((byte)0).ToArray(), Id));
    }

    /// <summary>
    /// Offsets: 0 is the header, 4 the version, 5 the type, 6 the flag, 7 the first GUID byte, 23
    /// to 26 the revision (a request must keep these zero), 27 to 29 mode, intensity and wind, and
    /// 30 the flag bits, where 0x1F sets a bit above the four used.
    /// </summary>
    [Theory]
    [InlineData(false, 0, 0x55)]
    [InlineData(false, 4, 2)]
    [InlineData(false, 5, 1)]
    [InlineData(false, 6, 3)]
    [InlineData(false, 7, 0)]
    [InlineData(false, 23, 0)]
    [InlineData(false, 27, 3)]
    [InlineData(false, 28, 3)]
    [InlineData(false, 29, 3)]
    [InlineData(false, 30, 0x1F)]
    [InlineData(true, 0, 0x55)]
    [InlineData(true, 4, 2)]
    [InlineData(true, 5, 2)]
    [InlineData(true, 6, 1)]
    [InlineData(true, 7, 0)]
    [InlineData(true, 23, 1)]
    public void PacketsWithAFieldOutOfSpecAreRejected(bool isRequest, int offset, byte value)
    {
        var packet = isRequest ? WeatherPacket.EncodeRequest(Id) : WeatherPacket.EncodeSnapshot(Id, 5, Snow, true);
        packet[offset] = value;
        uint revision = 0;
        Assert.False(isRequest ? WeatherPacket.TryReadRequest(packet, Id) : WeatherPacket.TryReadSnapshot(packet, Id, out revision, out _, out _));
        // A rejected snapshot must leave the out revision at 0, not a value read partway through.
        Assert.Equal(0u, revision);
    }

    [Fact]
    public void SnapshotsCountOnlyFromRosteredGmsAndStaleOnesOnlyPerGm()
    {
        var session = new WeatherSyncSession(null);
        // Local actor 5 is not a GM; only actors 1 and 2 are rostered as GMs.
        session.SetPhotonRoom(Id, 5, false, new[] { 1, 2 });

        session.Receive(3, Snap(WeatherKind.Rain, 9));
        Assert.Equal((WeatherKind.Off, false), (session.ActiveState.Mode, session.HasReceivedSync));

        session.Receive(1, Snap(WeatherKind.Rain, 5));
        // The same revision 5 from GM 1 is stale, so Rain stays.
        session.Receive(1, Snap(WeatherKind.Snow, 5));
        Assert.Equal(WeatherKind.Rain, session.ActiveState.Mode);

        session.Receive(2, Snap(WeatherKind.Snow, 3));
        // Revision 3 from GM 2 is accepted because revisions are compared per GM, not across GMs.
        Assert.Equal(WeatherKind.Snow, session.ActiveState.Mode);
    }

    [Fact]
    public void OnlyTheLowestGmAnswersRequestsUntilAPublisherIsSeen()
    {
        var sent = new List<(int Target, byte[] Packet)>();
        var session = new WeatherSyncSession(null);
        session.SetPhotonRoom(Id, 3, true, new[] { 2 });
        session.Receive(7, WeatherPacket.EncodeRequest(Id));
        session.Tick(1, Record(sent));
        // Actor 3 is a GM but not the lowest, since 2 is also one, so it stays silent while no
        // publisher has been seen.
        Assert.DoesNotContain(sent, s => s.Target == 7);

        session.Receive(2, Snap(WeatherKind.Snow, 4));
        session.Receive(7, WeatherPacket.EncodeRequest(Id));
        session.Tick(2, Record(sent));

        var reply = Assert.Single(sent, s => s.Target == 7).Packet;
        Assert.True(WeatherPacket.TryReadSnapshot(reply, Id, out var revision, out var state, out var snapNow));
        Assert.Equal((WeatherKind.Snow, true), (state.Mode, snapNow));
        // After seeing GM 2 publish, actor 3 answers with snapNow set and a revision above the 4
        // it saw.
        Assert.True(revision > 4);
    }

    [Fact]
    public void RequestsBackOffStopAfterSixAndRestartForANewRoster()
    {
        var sent = new List<(float Now, int Target)>();
        var session = new WeatherSyncSession(null);
        session.SetPhotonRoom(Id, 2, false, new[] { 1 });
        for (var now = 0f; now < 60; now += 0.25f)
            session.Tick(now, (target, _) => { sent.Add((now, target)); return true; });

        // Gaps of 1.5, 3, 6, 10 and 10 seconds, and no sixth gap: the wait doubles, is capped at
        // 10, and requests stop after six.
        Assert.Equal(new[] { 0, 1.5f, 4.5f, 10.5f, 20.5f, 30.5f }, sent.Select(s => s.Now));
        Assert.All(sent, s => Assert.Equal(1, s.Target));

        sent.Clear();
        session.SetPhotonRoom(Id, 2, false, new[] { 1, 4 });
        session.Tick(61, (target, _) => { sent.Add((61, target)); return true; });
        // A new roster restarts the requests at once; with two GMs the single send goes to target
        // 0 instead of one GM.
        Assert.Equal((61f, 0), Assert.Single(sent));
    }

    [Fact]
    public void APlayerWhoBecomesGmKeepsAndSavesTheReceivedSnapshot()
    {
        var file = Path.Combine(Folder, "boards.cfg");
        new BoardWeatherStore(file).Save(Id, new WeatherState(WeatherKind.Rain, Intensity.Light, WindStrength.Calm));
        var session = new WeatherSyncSession(new BoardWeatherStore(file));
        session.SetPhotonRoom(Id, 2, false, new[] { 1 });
        session.Receive(1, WeatherPacket.EncodeSnapshot(Id, 5, Snow, false));

        session.SetPhotonRoom(Id, 2, true, new[] { 1 });

        // On becoming GM the session keeps the received Snow, not the stored Rain, and writes Snow
        // to the store.
        Assert.Equal(Snow, session.ActiveState);
        Assert.Equal(Snow, new BoardWeatherStore(file).GetOrDefault(Id));
    }
}
