// Stand-in for the Photon network client and its game server: one in-process room. What is sent
// to the other players is kept for the host's part to read; what another player sends (handed in
// by the host's part) reaches every callback target's OnEvent.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Set by the host's part.</summary>
        public static bool InRoom;
        public static readonly List<(byte code, object content, SendOptions options)> SentEvents = new List<(byte, object, SendOptions)>();
        private static readonly List<object> Targets = new List<object>();

        public static void AddCallbackTarget(object target)
        {
            if (!Targets.Contains(target))
                Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => Targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
                return false;
            SentEvents.Add((eventCode, eventContent, sendOptions));
            return true;
        }

        /// <summary>An event from another player in the room.</summary>
        public static void ReceiveFromOther(byte eventCode, object eventContent)
        {
            var data = new EventData { Code = eventCode, CustomData = eventContent };
            foreach (IOnEventCallback target in Targets.OfType<IOnEventCallback>().ToList())
                target.OnEvent(data);
        }
    }
}
