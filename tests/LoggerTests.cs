/*
 * Exercises Logger under xUnit by making each test instance the channel of
 * TelemetryConfiguration.Active, so every item a logger emits lands in the sent list and any flush
 * sets flushed. Registry values under SOFTWARE\Microsoft drive the opt-out and machine-id tests.
 * Dispose deletes those subkeys and turns telemetry back on, so one test's keys or opt-out do not
 * reach the next test.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using Telemetry;
using Xunit;

// Each test is the channel of the shared configuration, and collects what it is sent.
public class LoggerTests : ITelemetryChannel
{
    static RegistryKey software;
    List<ITelemetry> sent = new List<ITelemetry>();
    bool flushed;

    static LoggerTests()
    {
        // Under Mono, keeps what the tests write out of the machine's registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", "/tmp/telemetry-tests-registry");
        // CreateSubKey opens the key, creating it if absent, so that tests can add their
        // DesktopAppConverter and SQMClient subkeys beneath it.
        software = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft");
    }

    public LoggerTests()
    {
        // xUnit builds a new instance for each test, so every test starts with an empty sent list,
        // flushed false and itself as the channel.
        TelemetryConfiguration.Active.TelemetryChannel = this;
    }

    public bool? DeveloperMode { get; set; }
    public string EndpointAddress { get; set; }
    public void Send(ITelemetry item) => sent.Add(item);
    public void Flush() => flushed = true;

    public void Dispose()
    {
        // Resets the flag that Logger.DisableTelemetry leaves on the shared configuration.
        TelemetryConfiguration.Active.DisableTelemetry = false;
        // Passing false keeps DeleteSubKeyTree from throwing when the test never created this key.
        software.DeleteSubKeyTree("DesktopAppConverter", false);
        software.DeleteSubKeyTree("SQMClient", false);
    }

    [Fact]
    public void SendCompletedTracksOneTaggedEvent()
    {
        var logger = Start();
        logger.SetVersion("1.2");
        logger.SendCompleted();
        var item = (EventTelemetry)Assert.Single(sent);
        Assert.Equal("Completed", item.Name);
        Assert.Equal("build", item.Properties["tool"]);
        Assert.Equal(3, item.Metrics["files"]);
        Assert.Equal("1.2", item.Context.Component.Version);
        Assert.Equal(Environment.OSVersion.ToString(), item.Context.Device.OperatingSystem);
        Assert.NotNull(item.Context.Session.Id);
        // SendCompleted is expected to flush the channel, as is SendFatalException.
        Assert.True(flushed);
    }

    [Fact]
    public void SendFatalExceptionTracksTheException()
    {
        var error = new Exception();
        Start().SendFatalException(error);
        var item = (ExceptionTelemetry)Assert.Single(sent);
        Assert.Same(error, item.Exception);
        Assert.Equal("build", item.Properties["tool"]);
        Assert.Equal(3, item.Metrics["files"]);
        Assert.True(flushed);
    }

    [Fact]
    public void NothingIsSentAfterDisableTelemetry()
    {
        var logger = new Logger();
        logger.DisableTelemetry();
        logger.SendWarning("slow");
        Assert.Empty(sent);
    }

    /// <summary>
    /// Only the integer 1 opts out and sends nothing; the integer 0, the string "1" and a missing
    /// value each let the single warning through.
    /// </summary>
    [Theory, InlineData(1, 0), InlineData(0, 1), InlineData("1", 1), InlineData(null, 1)]
    public void OnlyTheIntegerOneInTheRegistryOptsOut(object value, int count)
    {
        if (value != null) software.CreateSubKey("DesktopAppConverter").SetValue("DisableTelemetry", value);
        new Logger().SendWarning("slow");
        Assert.Equal(count, sent.Count);
    }

    [Theory, InlineData("machine-1"), InlineData(null)]
    public void TracesOfEveryLoggerCarryTheirSeverityTheRegistryMachineIdAndOneSessionId(string machineId)
    {
        // With no SQMClient key, the device id is expected to be null.
        if (machineId != null) software.CreateSubKey("SQMClient").SetValue("MachineId", machineId);
        new Logger().SendWarning("slow");
        new Logger().SendError("failed");
        Assert.Equal(new[] { "slow:Warning", "failed:Error" }, sent.Cast<TraceTelemetry>().Select(t => t.Message + ":" + t.SeverityLevel));
        Assert.All(sent, item => Assert.Equal(machineId, item.Context.Device.Id));
        // Two separate Logger instances are expected to share one session id.
        Assert.Single(sent.Select(item => item.Context.Session.Id).Distinct());
    }

    [Fact]
    public void AKeySentTwiceThrows()
    {
        var logger = Start();
        // Both keys come from Start, so reusing either throws even with a different value or an
        // empty string.
        Assert.Throws<ArgumentException>(() => logger.SendProperty("tool", ""));
        Assert.Throws<ArgumentException>(() => logger.SendMetric("files", 4));
    }

    /// <summary>
    /// Gives the logger one property and one metric that later events and exceptions are expected
    /// to carry.
    /// </summary>
    private static Logger Start()
    {
        var logger = new Logger();
        logger.SendProperty("tool", "build");
        logger.SendMetric("files", 3);
        return logger;
    }
}
