/*
 * Uses Harmony to hook Photon Voice at five points: connection init, frame sending, frame message
 * building, incoming voice events and the TransmitEnabled setter. Awake binds two config switches
 * and installs the patches, and the static patch methods read those switches each time they run.
 * The send and receive hooks update shared counters under one lock. Whichever hook runs first
 * after five seconds have passed writes the counters to a single log line and resets them to zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;

[BepInPlugin("com.voicemodder.photonvoicefix", "Photon Voice Fix", "2.1.1")]
public class VoiceFixPlugin : BaseUnityPlugin
{
    /// <summary>
    /// These are static so the static patch class can log and read config, and they are set in
    /// Awake before any patch is installed.
    /// </summary>
    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> ForceSequenced;
    internal static ConfigEntry<bool> LogStats;

    private void Awake()
    {
        Log = Logger;
        ForceSequenced = Config.Bind("Fix", "ForceSequencedDelivery", true,
            "Send voice frames as Unreliable/Reliable instead of the Unsequenced modes Photon Server v4 doesn't support.");
        LogStats = Config.Bind("Debug", "LogVoiceStats", true,
            "Log voice frames sent/received every 5 seconds while in a room.");

        // The patches only take effect for calls made after Awake has run.
        var harmony = new Harmony("com.voicemodder.photonvoicefix");
        harmony.Patch(AccessTools.Method(typeof(VoiceConnection), "Init"),
            prefix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.InitPrefix)));
        harmony.Patch(AccessTools.Method(typeof(LoadBalancingTransport), "SendFrame"),
            prefix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.SendFramePrefix)));
        harmony.Patch(AccessTools.Method(typeof(LoadBalancingTransport2), "buildFrameMessage"),
            postfix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.BuildFramePostfix)));
        harmony.Patch(AccessTools.Method(typeof(LoadBalancingTransport2), "onEventActionVoiceClient"),
            prefix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.OnEventPrefix)));
        harmony.Patch(AccessTools.PropertySetter(typeof(LocalVoice), "TransmitEnabled"),
            prefix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.TransmitPrefix)),
            postfix: new HarmonyMethod(typeof(VoicePatches), nameof(VoicePatches.TransmitPostfix)));
        Log.LogInfo("VoiceFix 2.1.1 active (ForceSequencedDelivery=" + ForceSequenced.Value + ")");
    }
}

public static class VoicePatches
{
    /// <summary>
    /// The field is looked up once by name through reflection, and InitPrefix writes it for each
    /// connection.
    /// </summary>
    private static readonly FieldInfo cppCompat = AccessTools.Field(typeof(VoiceConnection), "cppCompatibilityMode");
    private static readonly object statsLock = new object();
    private static readonly Stopwatch statsTimer = Stopwatch.StartNew();
    /// <summary>
    /// Counts frames received per sender actor number and is cleared at each flush.
    /// </summary>
    private static readonly Dictionary<int, int> framesFrom = new Dictionary<int, int>();
    private static int framesSent;
    private static int infoEvents;

    public static void InitPrefix(VoiceConnection __instance)
    {
        if (!VoiceFixPlugin.ForceSequenced.Value)
        {
            return; // config disabled
        }
        // Because this runs as a prefix, the original Init already sees the mode set to true.
        cppCompat.SetValue(__instance, true);
        VoiceFixPlugin.Log.LogInfo("Forced sequenced voice delivery on " + __instance.name);
    }

    public static void SendFramePrefix()
    {
        // The frame is counted before the original SendFrame runs, so it is counted whatever that
        // call then does.
        lock (statsLock) { framesSent++; }
        MaybeFlushStats();
    }

    // Copies the serialized frame into a fresh array so the shared buffer can be reused.
    public static void BuildFramePostfix(LoadBalancingTransport2 __instance, ref object __result)
    {
        // Only a ByteArraySlice result on a GpBinaryV16 peer is replaced; any other result type or
        // protocol passes through unchanged.
        if (!(__result is ByteArraySlice slice) ||
            __instance.LoadBalancingPeer.SerializationProtocolType
            != SerializationProtocol.GpBinaryV16) return;
        var copy = new byte[slice.Count];
        Buffer.BlockCopy(slice.Buffer, slice.Offset, copy, 0, slice.Count);
        // The slice is released only after its bytes are copied out. For example, a 40-byte frame
        // at offset 12 of a 1024-byte buffer becomes a new 40-byte array.
        slice.Release();
        __result = copy;
    }

    public static void OnEventPrefix(EventData ev)
    {
        lock (statsLock)
        {
            if (ev.Code == 203) // count per sender actor id
            {
                // For a sender not seen yet, count stays 0, so the first frame stores 1.
                framesFrom.TryGetValue(ev.Sender, out var count);
                framesFrom[ev.Sender] = count + 1;
            }
            else if (ev.Code == 202)
            {
                infoEvents++;
            }
        }
        MaybeFlushStats();
    }

    /// <summary>
    /// Harmony hands __state from the prefix to the postfix, so the postfix can compare the value
    /// before and after the setter runs.
    /// </summary>
    public static void TransmitPrefix(LocalVoice __instance, out bool __state)
    {
        __state = __instance.TransmitEnabled;
    }

    public static void TransmitPostfix(LocalVoice __instance, bool __state)
    {
        // Only a real change is logged, so setting the same value again writes nothing.
        if (__instance.TransmitEnabled != __state)
        {
            VoiceFixPlugin.Log.LogInfo("[Voice] transmit " + (__instance.TransmitEnabled ? "ON" : "OFF"));
        }
    }

    private static void MaybeFlushStats()
    {
        // When stats are off, the function returns before the timer check, so the counters keep
        // growing and are never cleared.
        if (!VoiceFixPlugin.LogStats.Value)
        {
            return;
        }
        string s;
        lock (statsLock)
        {
            // The check sits inside the lock so that only one caller per interval passes it and
            // restarts the timer.
            if (statsTimer.ElapsedMilliseconds < 5000)
            {
                return;
            }
            statsTimer.Reset();
            statsTimer.Start();
            // For example, 12 sent, 2 info events, and 30 and 28 frames from actors 1 and 3
            // produce "sent=12 infoEvents=2 recv=actor1:30 actor3:28 ".
            var sb = new StringBuilder("[Voice] last 5s: sent=" + framesSent + " infoEvents=" + infoEvents + " recv=");
            if (framesFrom.Count == 0)
            {
                sb.Append("none");
            }
            foreach (var kv in framesFrom)
            {
                sb.Append("actor").Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
            }
            s = sb.ToString();
            framesSent = 0;
            infoEvents = 0;
            framesFrom.Clear();
        }
        // The line is logged after the lock is released, so logging does not hold up the counting
        // hooks.
        VoiceFixPlugin.Log.LogInfo(s);
    }
}
