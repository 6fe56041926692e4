/*
 * Runs the plugin's Awake by reflection, then drives the patched stubs for about 5.5 s: eleven
 * frames and events, with codes 202 at i = 0, 5 and 10, senders alternating between actors 1 and
 * 2, then the final frame message is printed.
 */
using System;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;

AccessTools.Method(typeof(VoiceFixPlugin), "Awake").Invoke(new VoiceFixPlugin(), null);
new VoiceConnection { name = "VoiceConnection" }.Init();
var voice = new LocalVoice { TransmitEnabled = true };
var transport = new LoadBalancingTransport2();
// Under V16, buildFrameMessage is expected to return a plain byte array, and the cast at the end
// relies on that.
transport.LoadBalancingPeer.SerializationProtocolType = SerializationProtocol.GpBinaryV16;
var frame = new byte[] { 1, 2, 3, 4 };
for (var i = 0; i < 11; i++)
{
    transport.SendFrame(frame);
    transport.onEventActionVoiceClient(new EventData { Code = (byte)(i % 5 == 0 ? 202 : 203), Sender = 1 + i % 2 });
    Thread.Sleep(500);
}
voice.TransmitEnabled = false;
Console.WriteLine("buildFrameMessage made: " + BitConverter.ToString((byte[])transport.buildFrameMessage(frame)));
