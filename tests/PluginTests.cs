/*
 * Checks the plugin's patches against the stubs through their visible effects: private fields,
 * return values, the settings file and console output. The static constructor deletes the BepInEx
 * folder and sends console output into one shared writer. It then runs Awake once, so every test
 * sees the same patches and freshly written default settings. LogOf cuts that shared log down to
 * what a single action wrote. Tests that turn ForceSequenced or LogStats off set them back to
 * true, because later tests depend on the defaults.
 */
using System;
using System.IO;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using Xunit;

public class PluginTests
{
    private const string Info = "[Info   :Photon Voice Fix] ";
    private static readonly StringWriter log = new StringWriter();

    static PluginTests()
    {
        // Deleting the folder makes Bind find no config file and write the defaults, which the
        // load test reads back as True.
        if (Directory.Exists("BepInEx"))
        {
            Directory.Delete("BepInEx", true);
        }
        Console.SetOut(log);
        AccessTools.Method(typeof(VoiceFixPlugin), "Awake").Invoke(new VoiceFixPlugin(), null);
    }

    private static string LogOf(Action act)
    {
        // The log keeps growing across tests, so the starting length marks where this action's
        // output begins.
        var start = log.ToString().Length;
        act();
        return log.ToString().Substring(start);
    }

    [Fact]
    public void LoadLogsActiveAndWritesSettings()
    {
        Assert.Contains(Info + "VoiceFix 2.1.1 active (ForceSequencedDelivery=True)\n", log.ToString());
        var settings = File.ReadAllText("BepInEx/config/com.voicemodder.photonvoicefix.cfg");
        Assert.Contains("ForceSequencedDelivery = True", settings);
        Assert.Contains("LogVoiceStats = True", settings);
    }

    [Fact]
    public void InitForcesSequencedDeliveryUnlessOff()
    {
        // The field is private, so reflection is the only way to see what the patched Init set.
        var mode = AccessTools.Field(typeof(VoiceConnection), "cppCompatibilityMode");
        var forced = new VoiceConnection();
        forced.Init();
        VoiceFixPlugin.ForceSequenced.Value = false;
        var left = new VoiceConnection();
        left.Init();
        // The setting is restored before asserting, so a failing assertion cannot leave it false
        // for the other tests.
        VoiceFixPlugin.ForceSequenced.Value = true;
        Assert.True((bool)mode.GetValue(forced));
        Assert.False((bool)mode.GetValue(left));
    }

    [Fact]
    public void FrameIsCopiedAndSliceReleasedOnlyUnderV16()
    {
        var transport = new LoadBalancingTransport2();
        // At the default V18, a pooled slice comes back, and Release pushes it into this
        // transport's pool.
        var slice = (ByteArraySlice)transport.buildFrameMessage(new byte[] { 1 });
        slice.Release();
        transport.LoadBalancingPeer.SerializationProtocolType = SerializationProtocol.GpBinaryV16;
        Assert.Equal(new byte[] { 2, 3 }, (byte[])transport.buildFrameMessage(new byte[] { 2, 3 }));
        transport.LoadBalancingPeer.SerializationProtocolType = SerializationProtocol.GpBinaryV18;
        // This passes only if the V16 call left the released slice in the pool, so the V18 call
        // pops that same object.
        Assert.Same(slice, transport.buildFrameMessage(new byte[] { 4 }));
    }

    [Fact]
    public void StatsLineComesOncePerWindowWhileLogged()
    {
        var transport = new LoadBalancingTransport2();
        var stats = LogOf(() =>
        {
            transport.SendFrame(new byte[1]);
            transport.onEventActionVoiceClient(new EventData { Code = 203, Sender = 7 });
            transport.onEventActionVoiceClient(new EventData { Code = 202, Sender = 7 });
            // This waits out the 5 s window. The expected line implies that the event received
            // while LogStats was off is not counted, and that the last SendFrame is counted and
            // triggers the line.
            Thread.Sleep(5000);
            VoiceFixPlugin.LogStats.Value = false;
            transport.onEventActionVoiceClient(new EventData { Code = 203, Sender = 7 });
            VoiceFixPlugin.LogStats.Value = true;
            transport.SendFrame(new byte[1]);
        });
        // sent=2 counts both SendFrame calls, infoEvents=1 is the single code 202, and
        // recv=actor7:2 counts both events from sender 7 before the sleep.
        Assert.Equal(Info + "[Voice] last 5s: sent=2 infoEvents=1 recv=actor7:2 \n", stats);
    }

    [Fact]
    public void TransmitLogsOnlyChanges()
    {
        var voice = new LocalVoice();
        var lines = LogOf(() =>
        {
            voice.TransmitEnabled = true;
            // Repeating true must log nothing, since only a change of state is expected to produce
            // a line.
            voice.TransmitEnabled = true;
            voice.TransmitEnabled = false;
        });
        Assert.Equal(Info + "[Voice] transmit ON\n" + Info + "[Voice] transmit OFF\n", lines);
    }
}
