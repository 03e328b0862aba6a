using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Telemetry.Tests
{
    public class LoggerTests : IDisposable
    {
        private const string OptOutKey = @"SOFTWARE\Microsoft\DesktopAppConverter";
        private const string DeviceKey = @"SOFTWARE\Microsoft\SQMClient";
        Channel channel = new Channel();

        static LoggerTests()
        {
            // Under Mono, keeps the values these tests write out of the machine's own registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "telemetry-tests-registry"));
        }

        public LoggerTests()
        {
            TelemetryConfiguration.Active.TelemetryChannel = channel;
        }

        public void Dispose()
        {
            TelemetryConfiguration.Active.DisableTelemetry = false;
            LocalMachine().DeleteSubKeyTree(OptOutKey, false);
            LocalMachine().DeleteSubKeyTree(DeviceKey, false);
        }

        [Fact]
        public void SendCompletedTracksOneTaggedEventWithAllPropertiesAndMetrics()
        {
            var logger = LoggerWithPropertyAndMetric();
            logger.SetVersion("1.2.3");
            logger.SendCompleted();
            var item = Assert.IsType<EventTelemetry>(Assert.Single(channel.Items));
            Assert.Equal("Completed", item.Name);
            Assert.Equal("build", item.Properties["tool"]);
            Assert.Equal(3, item.Metrics["files"]);
            Assert.Equal("1.2.3", item.Context.Component.Version);
            Assert.Equal(Environment.OSVersion.ToString(), item.Context.Device.OperatingSystem);
            Assert.True(Guid.TryParse(item.Context.Session.Id, out _));
            Assert.True(channel.Flushed);
        }

        [Fact]
        public void SendFatalExceptionTracksTheExceptionWithAllPropertiesAndMetrics()
        {
            var error = new InvalidOperationException("boom");
            LoggerWithPropertyAndMetric().SendFatalException(error);
            var item = Assert.IsType<ExceptionTelemetry>(Assert.Single(channel.Items));
            Assert.Same(error, item.Exception);
            Assert.Equal("build", item.Properties["tool"]);
            Assert.Equal(3, item.Metrics["files"]);
            Assert.True(channel.Flushed);
        }

        [Fact]
        public void SendWarningAndSendErrorTrackTracesAtTheirSeverity()
        {
            var logger = new Logger();
            logger.SendWarning("slow");
            logger.SendError("failed");
            var traces = channel.Items.Cast<TraceTelemetry>();
            Assert.Equal(new[] { "slow", "failed" }, traces.Select(t => t.Message));
            Assert.Equal(new SeverityLevel?[] { SeverityLevel.Warning, SeverityLevel.Error }, traces.Select(t => t.SeverityLevel));
        }

        [Fact]
        public void NothingIsSentAfterDisableTelemetry()
        {
            var logger = new Logger();
            logger.DisableTelemetry();
            logger.SendWarning("slow");
            logger.SendCompleted();
            Assert.Empty(channel.Items);
        }

        [Theory, InlineData(1, true), InlineData(0, false), InlineData("1", false), InlineData(null, false)]
        public void OnlyTheIntegerOneInTheRegistryDisablesTelemetry(object value, bool disabled)
        {
            SetValue(OptOutKey, "DisableTelemetry", value);
            new Logger().SendWarning("slow");
            Assert.Equal(disabled, TelemetryConfiguration.Active.DisableTelemetry);
            Assert.Equal(disabled ? 0 : 1, channel.Items.Count);
        }

        [Theory, InlineData("machine-1"), InlineData(null)]
        public void EveryItemCarriesTheRegistryMachineIdOrAnEmptyDeviceId(string machineId)
        {
            SetValue(DeviceKey, "MachineId", machineId);
            var logger = new Logger();
            logger.SendWarning("slow");
            logger.SendError("failed");
            Assert.All(channel.Items, item => Assert.Equal(machineId, item.Context.Device.Id));
        }

        [Fact]
        public void TwoLoggersReportTheSameSessionId()
        {
            new Logger().SendWarning("first");
            new Logger().SendWarning("second");
            Assert.Equal(channel.Items[0].Context.Session.Id, channel.Items[1].Context.Session.Id);
        }

        [Fact]
        public void AKeySentTwiceThrows()
        {
            var logger = LoggerWithPropertyAndMetric();
            Assert.Throws<ArgumentException>(() => logger.SendProperty("tool", "test"));
            Assert.Throws<ArgumentException>(() => logger.SendMetric("files", 4));
        }

        private static Logger LoggerWithPropertyAndMetric()
        {
            var logger = new Logger();
            logger.SendProperty("tool", "build");
            logger.SendMetric("files", 3);
            return logger;
        }

        private static RegistryKey LocalMachine()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private static void SetValue(string key, string name, object value)
        {
            if (value != null)
            {
                using (var subKey = LocalMachine().CreateSubKey(key))
                {
                    subKey.SetValue(name, value);
                }
            }
        }

        private class Channel : ITelemetryChannel
        {
            public List<ITelemetry> Items = new List<ITelemetry>();
            public bool Flushed;
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) => Items.Add(item);
            public void Flush() => Flushed = true;
            public void Dispose() { }
        }
    }
}
