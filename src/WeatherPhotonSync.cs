/*
 * Connects the weather sync session to Photon room events. Each frame the plugin calls Tick with
 * the active board and the local GM flag. Tick pushes the board context into the session, checks
 * that the Photon and board managers are ready, and creates a RoomChannel on demand that
 * subscribes to Photon's OnEventCall. The channel's event handler queues incoming packets, and its
 * Tick rebuilds the set of GM actors, drains the queue into the session and hands the session a
 * send delegate. Any exception tears the channel down and holds off the next attempt for three
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace TSDynamicWeatherEffects;

internal sealed class WeatherPhotonSync : IDisposable
{
    /// <summary>
    /// This class only feeds the session board, room and packet data; the plugin and the window
    /// read its state.
    /// </summary>
    private readonly WeatherSyncSession _session;
    private readonly ManualLogSource? _log;
    /// <summary>
    /// Null whenever there is no usable Photon room; TickReadyRoom recreates it on demand and
    /// DetachRoom discards it.
    /// </summary>
    private RoomChannel? _channel;
    /// <summary>
    /// Measured on the same clock as Tick's now; until then Tick skips the Photon checks after a
    /// failure.
    /// </summary>
    private float _retryAt;

    public WeatherPhotonSync(WeatherSyncSession session, ManualLogSource? log)
    {
        _session = session;
        _log = log;
    }

    /// <summary>
    /// An exception from the client lookup is treated as "not GM".
    /// </summary>
    public static bool IsLocalUserGm()
    {
        try
        {
            return LocalClient.HasInstance && LocalClient.IsInGmMode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the Photon actor to a client GUID and prefers that client's recorded mode. If no mode
    /// is recorded, it falls back to asking whether any client of the same player is in GM mode.
    /// Non-positive IDs, missing maps, missing entries and exceptions all give false.
    /// </summary>
    public static bool IsPhotonActorGm(int actorId)
    {
        if (actorId <= 0)
        {
            return false;
        }

        try
        {
            if (BoardSessionManager.PhotonIdToClientGuid is not null &&
                BoardSessionManager.PhotonIdToClientGuid.TryGetValue(actorId, out var clientGuid))
            {
                if (BoardSessionManager.ClientsModes is not null &&
                    BoardSessionManager.ClientsModes.TryGetValue(clientGuid, out var mode))
                {
                    return mode == ClientMode.GM;
                }

                if (BoardSessionManager.ClientsPlayerGuids is not null &&
                    BoardSessionManager.ClientsPlayerGuids.TryGetValue(clientGuid, out var playerGuid))
                {
                    return CampaignSessionManager.AreAnyOfPlayersClientsInGmMode(playerGuid);
                }
            }
        }
        catch
        {
        }

        return false;
    }

    public void Tick(float now, Guid activeBoard, bool localGm)
    {
        // With no board, the channel is dropped and the session is reset before any readiness
        // check or retry timer.
        if (activeBoard == Guid.Empty)
        {
            DetachRoom();
            _session.SetBoardContext(Guid.Empty, false);
            return;
        }

        // This runs on every call, even during the retry back-off, so a change of GM mode reaches
        // the session at once.
        _session.SetBoardContext(activeBoard, localGm);
        // Without a room channel the session is told it has no room, so it forgets the last one.
        if (_channel is null) _session.SetPhotonRoom(activeBoard, 0, localGm, Array.Empty<int>());
        // The failure path has already dropped the channel, so during back-off the session keeps
        // seeing no room.
        if (now < _retryAt)
        {
            return;
        }

        try
        {
            // A missing manager or a board that is not in its nominal state counts as not ready.
            // It drops the channel without starting a back-off.
            if (!PhotonConnectionManager.HasInstance ||
                !BoardSessionManager.HasInstance ||
                !BoardSessionManager.InBoard ||
                !BoardSessionManager.HasBoardAndIsInNominalState ||
                !BoardSessionManager.CurrentBoardInfo.IsValid)
            {
                DetachRoom();
                return;
            }

            TickReadyRoom(now, activeBoard, localGm);
        }
        catch (Exception ex)
        {
            // Example: a failure at now = 10 means the room is tried again on the first Tick at or
            // after 13.
            _retryAt = now + 3f;
            _log?.LogWarning($"Weather Photon sync will reconnect: {ex.Message}");
            DetachRoom();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TickReadyRoom(float now, Guid board, bool localGm)
    {
        // Leaving the room or losing the local player drops the channel, so the next Tick in a
        // room subscribes afresh.
        if (!PhotonNetwork.inRoom || PhotonNetwork.player is null)
        {
            DetachRoom();
            return;
        }

        // One channel is kept for as long as the room stays usable; its constructor adds the
        // OnEventCall subscription.
        _channel ??= new RoomChannel(_session, _log);
        _channel.Tick(now, board, PhotonNetwork.player.ID, localGm);
    }

    private void DetachRoom()
    {
        if (_channel is null)
        {
            return;
        }

        // The finally block clears the field even if Dispose throws, so a half-disposed channel is
        // never reused.
        try
        {
            _channel.Dispose();
        }
        finally
        {
            _channel = null;
        }
    }

    public void Dispose()
    {
        DetachRoom();
        // An empty board context resets the session to the default state.
        _session.SetBoardContext(Guid.Empty, false);
    }

    /// <summary>
    /// Owns one OnEventCall subscription and a bounded inbox. Photon events are queued here and
    /// handed to the session only from Tick.
    /// </summary>
    private sealed class RoomChannel : IDisposable
    {
        private const byte EventCode = WeatherPacket.EventCode;
        private const int MaxPacketLength = WeatherPacket.MaxBytes;

        private readonly WeatherSyncSession _session;
        private readonly ManualLogSource? _log;
        /// <summary>
        /// Created once, so every Tick passes the same delegate instance to the session.
        /// </summary>
        private readonly Func<int, byte[], bool> _sendDelegate;
        /// <summary>
        /// OnEvent fills it and Tick drains it; every access happens under a lock on the queue
        /// itself.
        /// </summary>
        private readonly Queue<(int Actor, byte[] Payload)> _inbox = new();
        /// <summary>
        /// Rebuilt on each roster refresh and handed to the session as the set of actors whose
        /// snapshots are accepted.
        /// </summary>
        private readonly HashSet<int> _gmActors = new();
        private float _nextRosterCheck;
        private Guid _board;
        private int _localActor;
        private bool _localGm;

        public RoomChannel(WeatherSyncSession session, ManualLogSource? log)
        {
            _session = session;
            _log = log;
            _sendDelegate = Send;
            // The subscription stays in place until Dispose removes it.
            PhotonNetwork.OnEventCall += OnEvent;
        }

        /// <summary>
        /// Keeps only packets with the weather event code, a positive sender and a byte-array
        /// payload no longer than the packet limit; everything else is ignored.
        /// </summary>
        private void OnEvent(byte code, object content, int sender)
        {
            if (code != EventCode ||
                sender <= 0 ||
                content is not byte[] payload ||
                payload.Length > MaxPacketLength)
            {
                return;
            }

            lock (_inbox)
            {
                // The inbox holds at most 64 packets. When it is full the oldest is dropped, so
                // the 65th arrival evicts the first.
                if (_inbox.Count >= 64)
                {
                    _inbox.Dequeue();
                }

                _inbox.Enqueue((sender, payload));
            }
        }

        public void Tick(float now, Guid board, int localActor, bool localGm)
        {
            bool hasInbound;
            lock (_inbox)
            {
                hasInbound = _inbox.Count > 0;
            }

            // The roster is refreshed when packets are waiting, when the board, local actor or GM
            // flag changed, or every half second. Refreshing before the drain means Receive checks
            // senders against the current GM set.
            if (hasInbound || _board != board || _localActor != localActor || _localGm != localGm || now >= _nextRosterCheck)
            {
                _board = board;
                _localActor = localActor;
                _localGm = localGm;
                _nextRosterCheck = now + 0.5f;
                _gmActors.Clear();
                // The local actor counts as GM only with a positive ID and the local GM flag set.
                if (localActor > 0 && localGm)
                {
                    _gmActors.Add(localActor);
                }

                var others = PhotonNetwork.otherPlayers;
                if (others is not null)
                {
                    for (var i = 0; i < others.Length; i++)
                    {
                        var actor = others[i];
                        // Inactive players, null entries and non-positive IDs are skipped.
                        if (actor is not null && !actor.IsInactive && actor.ID > 0 && IsPhotonActorGm(actor.ID))
                        {
                            _gmActors.Add(actor.ID);
                        }
                    }
                }

                _session.SetPhotonRoom(board, localActor, localGm, _gmActors);
            }

            if (hasInbound)
            {
                // At most 64 packets are handled per Tick, matching the inbox cap; later arrivals
                // wait for the next Tick.
                for (var i = 0; i < 64; i++)
                {
                    (int Actor, byte[] Payload) inbound;
                    lock (_inbox)
                    {
                        if (_inbox.Count == 0)
                        {
                            break;
                        }

                        inbound = _inbox.Dequeue();
                    }

                    // Receive runs outside the lock, so OnEvent is not blocked while the session
                    // processes a packet.
                    _session.Receive(inbound.Actor, inbound.Payload);
                }
            }

            // The session ticks on every call, so debounced broadcasts and snapshot requests still
            // go out when nothing arrived.
            _session.Tick(now, _sendDelegate);
        }

        /// <summary>
        /// A positive target sends to that actor only; zero or below broadcasts to all other
        /// players. Events are reliable and not cached. An exception returns false, so the session
        /// keeps the packet pending and retries later.
        /// </summary>
        private bool Send(int targetActor, byte[] payload)
        {
            var options = new RaiseEventOptions
            {
                CachingOption = EventCaching.DoNotCache
            };

            if (targetActor > 0)
            {
                options.TargetActors = new[] { targetActor };
            }
            else
            {
                options.Receivers = ReceiverGroup.Others;
            }

            try
            {
                return PhotonNetwork.RaiseEvent(EventCode, payload, true, options);
            }
            catch (Exception ex)
            {
                _log?.LogDebug($"Weather sync packet deferred: {ex.Message}");
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Errors while unsubscribing are ignored so that the inbox is still cleared.
                PhotonNetwork.OnEventCall -= OnEvent;
            }
            catch
            {
            }

            lock (_inbox)
            {
                _inbox.Clear();
            }
        }
    }
}
