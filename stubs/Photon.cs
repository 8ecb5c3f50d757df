// Stand-in for Photon PUN's classic API (PhotonNetwork, PhotonPlayer, RaiseEventOptions,
// EventCaching, ReceiverGroup). The room's server is not rebuilt: RaiseEvent succeeds while in a
// room and keeps what was sent for the host to read, and the host delivers inbound events.
using System.Collections.Generic;
using System.Linq;

public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4 }

public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

public class RaiseEventOptions
{
    public EventCaching CachingOption;
    public int[] TargetActors;
    public ReceiverGroup Receivers;
}

public sealed class PhotonPlayer
{
    public PhotonPlayer(int id) { ID = id; }
    public int ID { get; }
    public bool IsInactive { get; set; }
}

/// <summary>An event that RaiseEvent sent: to these actors, or to the receiver group when none.</summary>
public sealed class SentEvent
{
    internal SentEvent(byte code, object content, RaiseEventOptions options)
    {
        Code = code;
        Content = content;
        TargetActors = options?.TargetActors?.ToArray();
        Receivers = options?.Receivers ?? ReceiverGroup.Others;
    }

    public byte Code { get; }
    public object Content { get; }
    public int[] TargetActors { get; }
    public ReceiverGroup Receivers { get; }
}

public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);

    public static EventCallback OnEventCall;

    public static bool inRoom => player is not null;
    public static PhotonPlayer player { get; private set; }
    public static PhotonPlayer[] otherPlayers { get; private set; } = new PhotonPlayer[0];
    public static List<SentEvent> Sent { get; } = new List<SentEvent>();

    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        if (!inRoom) return false;
        Sent.Add(new SentEvent(eventCode, eventContent, options));
        return true;
    }

    /// <summary>Joins a room as <paramref name="localActor"/> with these other actors in it.</summary>
    public static void JoinRoom(int localActor, params int[] otherActors)
    {
        player = new PhotonPlayer(localActor);
        otherPlayers = otherActors.Select(id => new PhotonPlayer(id)).ToArray();
    }

    public static void LeaveRoom()
    {
        player = null;
        otherPlayers = new PhotonPlayer[0];
    }

    /// <summary>Delivers an event from another actor while in a room.</summary>
    public static void Deliver(int sender, byte eventCode, object content)
    {
        if (inRoom) OnEventCall?.Invoke(eventCode, content, sender);
    }

    internal static void Reset()
    {
        OnEventCall = null;
        LeaveRoom();
        Sent.Clear();
    }
}
