/*
 * Wraps two WMI event watchers, one for created and one for deleted Win32_USBControllerDevice
 * instances. Each watcher is polled at the given interval and calls the caller's handler when an
 * event arrives. AddUSBEventWatcher starts both watchers and RemoveUSBEventWatcher stops and drops
 * them. WhoUSBControllerDevice reads the device out of an event's TargetInstance.
 */
using System;
using System.Management;

namespace DT_3383New
{
    /// <summary>
    /// One Win32_USBControllerDevice: Dependent names the plugged device, such as
    /// "...USB\\VID_0451&amp;PID_16AA\\...".
    /// </summary>
    public class USBControllerDevice
    {
        public string Dependent;
    }

    /// <summary>
    /// Watches WMI for USB devices that are plugged in or pulled out.
    /// </summary>
    public class USBMonitor
    {
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;

        public void AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            insertWatcher = StartWatcher("__InstanceCreationEvent", usbInsertHandler, withinInterval);
            removeWatcher = StartWatcher("__InstanceDeletionEvent", usbRemoveHandler, withinInterval);
        }

        private static ManagementEventWatcher StartWatcher(string eventClassName, EventArrivedEventHandler handler, TimeSpan withinInterval)
        {
            // The query selects the event class WITHIN the interval, where TargetInstance ISA
            // 'Win32_USBControllerDevice', so WMI checks for changes once per interval.
            WqlEventQuery query = new WqlEventQuery(eventClassName, withinInterval, "TargetInstance ISA 'Win32_USBControllerDevice'");
            ManagementEventWatcher watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += handler;
            watcher.Start();
            return watcher;
        }

        public void RemoveUSBEventWatcher()
        {
            // Each watcher is checked for null and cleared after Stop, so calling this before
            // AddUSBEventWatcher, or calling it twice, stops nothing further.
            if (insertWatcher != null)
            {
                insertWatcher.Stop();
                insertWatcher = null;
            }
            if (removeWatcher != null)
            {
                removeWatcher.Stop();
                removeWatcher = null;
            }
        }

        /// <summary>
        /// The USB controller devices that the event reports.
        /// </summary>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            // Always a single-element array, built from the event's one TargetInstance.
            return new[] { new USBControllerDevice { Dependent = (string)instance["Dependent"] } };
        }
    }
}
