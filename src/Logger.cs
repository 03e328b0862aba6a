using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Telemetry
{
    public class Logger
    {
        private const string InstrumentationKey = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Static, so every Logger in the same process reports the same session id.
        /// </summary>
        private static Guid sessionId = Guid.NewGuid();
        TelemetryClient tc;
        /// <summary>
        /// Filled by SendMetric and SendProperty and sent only with the fatal exception or the
        /// Completed event.
        /// </summary>
        Dictionary<string, double> allMetrics = new Dictionary<string, double>();
        Dictionary<string, string> allProperties = new Dictionary<string, string>();

        public Logger()
        {
            // Checked before the client is built; the flag goes on the shared active
            // configuration, so any other client using it is affected too.
            if (IsTelemetryDisabled())
            {
                DisableTelemetry();
            }
            TelemetryConfiguration.Active.InstrumentationKey = InstrumentationKey;
            tc = new TelemetryClient();
            tc.Context.Session.Id = sessionId.ToString();
            // An empty string when the registry value can't be read.
            tc.Context.Device.Id = GetDeviceId();
            //add platform/os
            try
            {
                tc.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            }
            catch { }
        }

        public void DisableTelemetry()
        {
            TelemetryConfiguration.Active.DisableTelemetry = true;
        }

        public void SetVersion(string version)
        {
            tc.Context.Component.Version = version;
        }

        public void SendMetric(string key, double value)
        {
            // Dictionary.Add throws if the same key was already sent, so each key can be recorded
            // once per Logger.
            allMetrics.Add(key, value);
        }

        public void SendProperty(string key, string value)
        {
            allProperties.Add(key, value);
        }

        public void SendWarning(string warning)
        {
            tc.TrackTrace(warning, Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Warning);
        }

        public void SendError(string error)
        {
            tc.TrackTrace(error, Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Error);
        }

        public void SendFatalException(Exception e)
        {
            // Attaches every property and metric gathered so far, then flushes.
            tc.TrackException(e, allProperties, allMetrics);
            Flush();
        }

        public void SendCompleted()
        {
            tc.TrackEvent("Completed", allProperties, allMetrics);
            Flush();
        }

        private void Flush()
        {
            tc.Flush();
            // Callers of SendFatalException and SendCompleted block for this extra second after
            // the flush call.
            System.Threading.Thread.Sleep(1000);
        }

        private string GetDeviceId()
        {
            string result = string.Empty;
            try
            {
                using var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\SQMClient");
                // A missing subkey or value causes a null dereference that the catch turns into an
                // empty id.
                result = subKey.GetValue("MachineId").ToString();
            }
            catch { }
            return result;
        }

        private bool IsTelemetryDisabled()
        {
            var result = false;
            try
            {
                using var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\DesktopAppConverter");
                var value = subKey.GetValue("DisableTelemetry");
                // Only an int equal to 1 disables; a missing key lands in the catch, and a value
                // of another type fails this cast there, both giving false.
                result = value != null && (int)value == 1;
            }
            catch { }
            return result;
        }
    }
}
