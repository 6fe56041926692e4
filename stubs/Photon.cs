// Stand-in for the game's Photon libraries: only what VoiceFixPlugin patches or reads, no network.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public enum SerializationProtocol
    {
        GpBinaryV16,
        GpBinaryV18
    }

    public class PhotonPeer
    {
        public SerializationProtocol SerializationProtocolType { get; set; } = SerializationProtocol.GpBinaryV18;
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
    }

    public class ByteArraySlice
    {
        internal Stack<ByteArraySlice> pool;
        public byte[] Buffer = new byte[0];
        public int Offset;
        public int Count;

        public void Release()
        {
            pool.Push(this);
        }
    }
}

namespace Photon.Realtime
{
    public class LoadBalancingPeer : PhotonPeer
    {
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
    }
}

namespace Photon.Voice
{
    public class LoadBalancingTransport : LoadBalancingClient
    {
        public void SendFrame(byte[] frame)
        {
        }
    }

    public class LoadBalancingTransport2 : LoadBalancingTransport
    {
        private readonly Stack<ByteArraySlice> pool = new Stack<ByteArraySlice>();

        public object buildFrameMessage(byte[] frame)
        {
            var slice = pool.Count > 0 ? pool.Pop() : new ByteArraySlice { pool = pool };
            if (slice.Buffer.Length < frame.Length)
            {
                slice.Buffer = new byte[frame.Length];
            }
            frame.CopyTo(slice.Buffer, 0);
            slice.Count = frame.Length;
            return slice;
        }

        /// <summary>
        /// The body is empty, so incoming voice events are neither parsed nor dispatched here,
        /// unlike Photon Voice.
        /// </summary>
        public void onEventActionVoiceClient(EventData ev)
        {
        }
    }

    public class LocalVoice
    {
        public bool TransmitEnabled { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public class VoiceConnection
    {
        public string name;
        private bool cppCompatibilityMode;

        public void Init()
        {
        }
    }
}
