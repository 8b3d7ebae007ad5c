/*
 * Chr turns a character code into a one-character string. ComPortNames walks the Windows device
 * enumeration in the registry, bus by bus and device by device, and collects the COM port names of
 * the USB devices with a given vendor and product ID.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DT_3383New
{
    public static class Common
    {
        /// <summary>
        /// The character with the given code, as text; 0x41 gives "A".
        /// </summary>
        public static string Chr(int code)
        {
            // Convert.ToChar throws OverflowException for codes below 0 or above 0xFFFF.
            return Convert.ToChar(code).ToString();
        }

        /// <summary>
        /// The COM port names that Windows registered for the USB devices with this VID and PID:
        /// HKLM\SYSTEM\CurrentControlSet\Enum\(bus)\VID_vid&amp;PID_pid...\(instance)\Device Parameters\PortName.
        /// </summary>
        public static List<string> ComPortNames(string vid, string pid)
        {
            string deviceId = string.Format("VID_{0}&PID_{1}", vid, pid);
            List<string> portNames = new List<string>();
            using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
            {
                foreach (string bus in enumKey.GetSubKeyNames())
                {
                    using (RegistryKey busKey = enumKey.OpenSubKey(bus))
                    {
                        foreach (string device in busKey.GetSubKeyNames())
                        {
                            // A prefix match that ignores case: vid "0451" and pid "16AA" give
                            // "VID_0451&PID_16AA", which also matches any longer device key that
                            // starts with that text.
                            if (!device.StartsWith(deviceId, StringComparison.OrdinalIgnoreCase))
                                continue;

                            using (RegistryKey deviceKey = busKey.OpenSubKey(device))
                            {
                                foreach (string instance in deviceKey.GetSubKeyNames())
                                {
                                    using (RegistryKey parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters"))
                                    {
                                        // Instances with no Device Parameters key, or with no
                                        // string PortName, are skipped. The list is empty when
                                        // nothing matches and can repeat a name that several
                                        // instances share.
                                        string portName = parameters == null ? null : parameters.GetValue("PortName") as string;
                                        if (portName != null)
                                            portNames.Add(portName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return portNames;
        }
    }
}
