/*
 * Keeps the weather state for the current board and decides what goes out over the room. A local
 * GM loads the state from the store and bumps a local revision on each change. It broadcasts
 * snapshots no more often than every 0.12 s and sends direct replies to request packets. A non-GM
 * requests a snapshot from a GM with a doubling back-off, and adopts snapshots from known GM
 * actors while dropping stale revisions from the same publisher. WeatherPhotonSync feeds in the
 * board context, roster and packets and calls Tick with a send delegate; the plugin reads
 * ActiveState and consumes the one-shot snap signal.
 */
using System;
using System.Collections.Generic;

namespace TSDynamicWeatherEffects;

internal sealed class WeatherSyncSession
{
    /// <summary>
    /// After six unanswered requests a non-GM stops asking until a roster change or a new board
    /// resets the count.
    /// </summary>
    private const int MaxUnansweredRequests = 6;
    private const float PublishDebounceSeconds = 0.12f;

    private readonly BoardWeatherStore? _store;
    private readonly HashSet<int> _gmActors = new();
    private readonly Queue<int> _pendingDirectReplies = new();
    private Guid _board;
    private int _localActor;
    private bool _localGm;
    private bool _hadLocalGmOnBoard;
    private bool _hasRemoteSnapshot;
    private int _lastPublisherActor;
    /// <summary>
    /// Starts at 1 and only increases; a received snapshot with a higher revision pushes it past
    /// that revision.
    /// </summary>
    private uint _localRevision = 1;
    private uint _remoteRevision;
    private bool _broadcastPending;
    private bool _broadcastSnap;
    private float _nextSendTime;
    /// <summary>
    /// The request back-off grows 1.5, 3, 6, then stays at 10 seconds.
    /// </summary>
    private float _requestInterval = 1.5f;
    private int _unansweredRequests;
    private bool _snapSignal;

    public WeatherSyncSession(BoardWeatherStore? store)
    {
        _store = store;
        ActiveState = WeatherState.Default;
    }

    public WeatherState ActiveState { get; private set; }
    public bool CanEdit => _board != Guid.Empty && _localGm;
    public bool IsInRoom => _board != Guid.Empty && _localActor > 0;
    /// <summary>
    /// A local GM is itself in the set, so a remote GM then needs more than one entry.
    /// </summary>
    public bool HasRemoteGm => _gmActors.Count > 0 && (!_localGm || _gmActors.Count > 1);
    public bool HasReceivedSync => _hasRemoteSnapshot;

    public bool ConsumeSnapSignal()
    {
        if (!_snapSignal) return false;
        _snapSignal = false;
        return true;
    }

    /// <summary>
    /// Called every frame by WeatherPhotonSync. Work is done only when the board or the GM flag
    /// changed; an empty board resets everything.
    /// </summary>
    public void SetBoardContext(Guid board, bool localGm)
    {
        if (board == Guid.Empty)
        {
            ResetBoard();
            return;
        }

        var boardChanged = _board != board;
        var gmChanged = _localGm != localGm;
        _board = board;
        _localGm = localGm;

        // On a new board all room bookkeeping is dropped. A GM loads the stored state and
        // schedules a snapped broadcast, while others show the default until a snapshot arrives.
        // The snap signal makes the plugin jump rather than fade.
        if (boardChanged)
        {
            _gmActors.Clear();
            _pendingDirectReplies.Clear();
            _localActor = 0;
            _hasRemoteSnapshot = false;
            _lastPublisherActor = 0;
            _remoteRevision = 0;
            _broadcastPending = false;
            _broadcastSnap = false;
            _unansweredRequests = 0;
            _requestInterval = 1.5f;
            _nextSendTime = 0f;
            _hadLocalGmOnBoard = localGm;
            if (localGm)
            {
                ActiveState = _store?.GetOrDefault(board) ?? WeatherState.Default;
                _localRevision++;
                _broadcastPending = true;
                _broadcastSnap = true;
            }
            else
            {
                ActiveState = WeatherState.Default;
            }
            _snapSignal = true;
            return;
        }

        // Same board with an unchanged GM flag needs nothing.
        if (!gmChanged) return;
        if (localGm)
        {
            _hadLocalGmOnBoard = true;
            // On becoming GM without a remote snapshot, the stored state is loaded, falling back
            // to the current one. With a snapshot, the received state is saved for this board
            // instead. The revision bump lets the broadcast supersede it.
            if (!_hasRemoteSnapshot)
            {
                ActiveState = _store?.GetOrDefault(board) ?? ActiveState;
            }
            else
            {
                _store?.Save(board, ActiveState);
            }
            _localRevision++;
            _broadcastPending = true;
            _broadcastSnap = false;
            _nextSendTime = 0f;
        }
        else if (!_hadLocalGmOnBoard && !_hasRemoteSnapshot)
        {
            // Losing GM keeps the state, unless this client was never GM on the board and never
            // got a snapshot; then it returns to default.
            ActiveState = WeatherState.Default;
            _snapSignal = true;
        }
    }

    /// <summary>
    /// Called with actor 0 while there is no room channel, and with the rebuilt roster on each
    /// channel refresh.
    /// </summary>
    public void SetPhotonRoom(Guid board, int localActor, bool localGm, IReadOnlyCollection<int> gmActors)
    {
        SetBoardContext(board, localGm);
        if (board == Guid.Empty || localActor <= 0)
        {
            _localActor = 0;
            _gmActors.Clear();
            _pendingDirectReplies.Clear();
            // A snapshot from the room that was left does not count, so a rejoin requests again.
            _hasRemoteSnapshot = false;
            _lastPublisherActor = 0;
            _remoteRevision = 0;
            return;
        }

        // A roster change means a different local actor or a different set of positive GM IDs. It
        // restarts the request back-off; a GM rebroadcasts with a snap at once, and a non-GM
        // without a snapshot requests at once.
        var rosterChanged = _localActor != localActor || !SamePositiveSet(_gmActors, gmActors);
        _localActor = localActor;
        _gmActors.Clear();
        if (gmActors is not null)
        {
            foreach (var actor in gmActors)
            {
                if (actor > 0) _gmActors.Add(actor);
            }
        }
        if (localGm) _gmActors.Add(localActor);

        if (rosterChanged)
        {
            _unansweredRequests = 0;
            _requestInterval = 1.5f;
            if (localGm)
            {
                _broadcastPending = true;
                _broadcastSnap = true;
                _nextSendTime = 0f;
            }
            else if (!_hasRemoteSnapshot)
            {
                _nextSendTime = 0f;
            }
        }
    }

    /// <summary>
    /// Only a GM on a board can set state, and an unchanged state is refused unless a snap is
    /// requested. The snap flag is OR'ed so that a later non-snap edit made before the send does
    /// not lose it.
    /// </summary>
    public bool TrySetGmState(WeatherState nextState, bool snapImmediate = false)
    {
        if (!CanEdit || (ActiveState == nextState && !snapImmediate)) return false;
        ActiveState = nextState;
        _store?.Save(_board, nextState);
        _localRevision++;
        _broadcastPending = true;
        _broadcastSnap |= snapImmediate;
        if (snapImmediate)
        {
            _snapSignal = true;
            _nextSendTime = 0f;
        }
        return true;
    }

    /// <summary>
    /// Rebroadcasts the current state with a snap without changing the state itself.
    /// </summary>
    public bool TryApplyImmediately()
    {
        if (!CanEdit) return false;
        _localRevision++;
        _broadcastPending = true;
        _broadcastSnap = true;
        _snapSignal = true;
        _nextSendTime = 0f;
        return true;
    }

    public void Receive(int sender, byte[] packet)
    {
        // Packets from the local actor, or arriving with no board, are ignored.
        if (_board == Guid.Empty || sender <= 0 || sender == _localActor || packet is null) return;
        // Only the primary GM publisher answers requests. Each requester is queued once, and the
        // queue holds at most 32.
        if (WeatherPacket.TryReadRequest(packet, _board))
        {
            if (IsPrimaryLocalGmPublisher() && !_pendingDirectReplies.Contains(sender) && _pendingDirectReplies.Count < 32)
            {
                _pendingDirectReplies.Enqueue(sender);
            }
            return;
        }
        // Snapshots are accepted only from actors currently in the GM set.
        if (!_gmActors.Contains(sender)) return;
        if (!WeatherPacket.TryReadSnapshot(packet, _board, out var revision, out var state, out var signalSnap)) return;
        // From the same publisher, only a newer revision is accepted; a different publisher's
        // snapshot is taken whatever its revision. Example: after revision 5 from actor 3,
        // revision 4 from actor 3 is dropped, but revision 4 from actor 7 is accepted.
        if (_lastPublisherActor == sender && revision <= _remoteRevision) return;

        _lastPublisherActor = sender;
        _remoteRevision = revision;
        _hasRemoteSnapshot = true;
        _unansweredRequests = 0;
        if (_localGm)
        {
            ActiveState = state;
            _store?.Save(_board, state);
            // Example: a GM receiving revision 9 with a local revision of 4 moves to 10, so its
            // next edit outranks the received one.
            if (revision >= _localRevision) _localRevision = revision + 1;
        }
        else
        {
            ActiveState = state;
        }
        if (signalSnap) _snapSignal = true;
    }

    public void Tick(float now, Func<int, byte[], bool> send)
    {
        if (_board == Guid.Empty || _localActor <= 0 || send is null) return;
        if (_localGm)
        {
            // Direct replies go out in order. The first failed send stops the loop and leaves that
            // peer at the head for the next Tick.
            while (_pendingDirectReplies.Count > 0)
            {
                var peer = _pendingDirectReplies.Peek();
                var directPacket = WeatherPacket.EncodeSnapshot(_board, _localRevision, ActiveState, snapImmediate: true);
                if (!send(peer, directPacket)) break;
                _pendingDirectReplies.Dequeue();
            }
            // At most one broadcast per 0.12 s; a failed send stays pending and is retried after
            // the debounce.
            if (_broadcastPending && now >= _nextSendTime)
            {
                _nextSendTime = now + PublishDebounceSeconds;
                var packet = WeatherPacket.EncodeSnapshot(_board, _localRevision, ActiveState, _broadcastSnap);
                if (send(0, packet))
                {
                    _broadcastPending = false;
                    _broadcastSnap = false;
                }
            }
        }
        else if (!_hasRemoteSnapshot && _gmActors.Count > 0 && _unansweredRequests < MaxUnansweredRequests && now >= _nextSendTime)
        {
            // A request is made only without a snapshot, with known GMs, under the request cap and
            // when the time is due. The send result is not checked, so every attempt counts as
            // unanswered.
            var target = SelectGmRequestTarget();
            if (target >= 0)
            {
                _nextSendTime = now + _requestInterval;
                _requestInterval = Math.Min(10f, _requestInterval * 2f);
                _unansweredRequests++;
                send(target, WeatherPacket.EncodeRequest(_board));
            }
        }
    }

    /// <summary>
    /// Before any snapshot has been accepted, only the GM with the lowest actor ID answers; after
    /// one has been accepted, every local GM answers.
    /// </summary>
    private bool IsPrimaryLocalGmPublisher()
    {
        if (!_localGm || _localActor <= 0) return false;
        if (_lastPublisherActor == 0)
        {
            foreach (var actor in _gmActors)
            {
                if (actor > 0 && actor < _localActor) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// One remote GM gives that actor as the target, several give 0 (a broadcast), and none gives
    /// -1. Example: GMs {2, 4, 9} with local actor 2 gives 0.
    /// </summary>
    private int SelectGmRequestTarget()
    {
        var target = int.MaxValue;
        var count = 0;
        foreach (var actor in _gmActors)
        {
            if (actor <= 0 || actor == _localActor) continue;
            if (actor < target) target = actor;
            count++;
        }
        return count switch
        {
            0 => -1,
            1 => target,
            _ => 0
        };
    }

    /// <summary>
    /// The local revision, request interval, request count and send time are not touched here; the
    /// next new board resets all but the revision, so revisions keep rising across boards.
    /// </summary>
    private void ResetBoard()
    {
        _board = Guid.Empty;
        _localActor = 0;
        _localGm = false;
        _hadLocalGmOnBoard = false;
        _hasRemoteSnapshot = false;
        _lastPublisherActor = 0;
        _remoteRevision = 0;
        _broadcastPending = false;
        _broadcastSnap = false;
        _snapSignal = false;
        _gmActors.Clear();
        _pendingDirectReplies.Clear();
        ActiveState = WeatherState.Default;
    }

    /// <summary>
    /// True when the positive IDs in incoming are all in current and their count equals current's
    /// size. A null incoming matches only an empty set.
    /// </summary>
    private static bool SamePositiveSet(HashSet<int> current, IReadOnlyCollection<int>? incoming)
    {
        if (incoming is null) return current.Count == 0;
        var positiveCount = 0;
        foreach (var actor in incoming)
        {
            if (actor <= 0) continue;
            if (!current.Contains(actor)) return false;
            positiveCount++;
        }
        return positiveCount == current.Count;
    }
}
