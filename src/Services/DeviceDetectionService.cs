/*
 * Watches for devices being plugged in and, on each arrival, reads the name and type of every
 * Windows Portable Device currently present. Initialize creates a WindowMessageSink, subscribes to
 * its messages and registers the sink's window handle for device-interface notifications filtered
 * by GuidDevinterfaceUSBDevice; Shutdown or Dispose unregisters and releases it. Whether the
 * service is initialized is simply whether messageSink is non-null, read and changed under a
 * static lock that all instances share. Arrival messages reach OnWndProcMessageReceived, which
 * enumerates devices through the WPD COM API and reads properties through the two helper methods.
 */
namespace VELNORA.Desktop.Services {
    using VELNORA.Desktop.ComponentModel;
    using VELNORA.Win32;
    using PortableDeviceApiLib;
    using PortableDeviceConstants;
    using PortableDeviceTypesLib;
    using System;
    using System.ComponentModel.Composition;
    using System.Runtime.InteropServices;
    using IPortableDevice = PortableDeviceApiLib.IPortableDevice;

    class DeviceDetectionService : IDeviceDetectionService, IDisposable {
        private const Int32 DbtDevtypDeviceinterface = 5;
        private static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>
        /// Static, so every instance of the service serializes on the same lock even though each
        /// one holds its own sink and handle.
        /// </summary>
        private static readonly Object syncRoot = new Object();
        private WindowMessageSink messageSink;
        private IntPtr notificationHandle;

        public void Initialize() {

            // The unlocked check lets repeated calls return without blocking, and the second check
            // inside the lock stops two threads that both passed the first from each creating a
            // sink and registering twice.
            if (!this.IsIntialized) {//fast check
                lock (syncRoot) {
                    if (!this.IsIntialized) {//double checked locking

                        messageSink = new WindowMessageSink();
                        messageSink.WndProcMessageReceived += this.OnWndProcMessageReceived;

                        var devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE() {
                            dbcc_devicetype = DbtDevtypDeviceinterface,
                            dbcc_reserved = 0,
                            dbcc_classguid = GuidDevinterfaceUSBDevice,
                            dbcc_name = ""
                        };
                        devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(devBroadcastDeviceInterface);
                        // RegisterDeviceNotification takes a pointer to unmanaged memory, so the
                        // managed struct is copied into a buffer sized by the dbcc_size computed
                        // just above.
                        IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
                        Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);
                        // A flags value of 0 means the first argument is a window handle, so
                        // notifications arrive as WM_DEVICECHANGE messages on the sink's window.
                        notificationHandle = API.RegisterDeviceNotification(messageSink.Handle, devBroadcastDeviceInterfaceBuffer, 0);
                        // The registration keeps its own copy of the filter.
                        Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
                    }
                }
            }
        }

        String GetStringProperty(PortableDeviceClass device, _tagpropertykey propertyKey) {
            IPortableDeviceContent content;

            device.Content(out content);
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            IPortableDeviceValues propertyValues;
            // "DEVICE" is the WPD object id of the device itself, and passing null for the key
            // collection fetches all of its properties.
            properties.GetValues("DEVICE", null, out propertyValues);

            // Every call walks Content, Properties and GetValues again, so reading two properties
            // fetches the whole device property set twice.
            var result = string.Empty;
            propertyValues.GetStringValue(ref propertyKey, out result);
            return result;
        }

        // The same read for an integer property, such as the device type.
        UInt32 GetUnsignedIntegerProperty(PortableDeviceClass device, _tagpropertykey propertyKey) {
            IPortableDeviceContent content;
            device.Content(out content);
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            IPortableDeviceValues propertyValues;
            properties.GetValues("DEVICE", null, out propertyValues);

            UInt32 result;
            propertyValues.GetUnsignedIntegerValue(ref propertyKey, out result);
            return result;
        }

        private void OnWndProcMessageReceived(object sender, WndProcMessage e) {

            if (e.Message == API.WM_DEVICECHANGE) {
                int eventType = e.WParam.ToInt32();
                // Only arrivals are handled; removals and any other device-change events are
                // ignored.
                if (eventType == API.DBT_DEVICEARRIVAL) {
                    PortableDeviceManager deviceManager = new PortableDeviceManagerClass();
                    deviceManager.RefreshDeviceList();
                    // The first GetDevices call passes a null array so that count is filled with
                    // the number of devices, which then sizes the array for the second call.
                    uint count = 1;

                    deviceManager.GetDevices(null, ref count);
                    if (count > 0) {
                        string[] devices = new string[count];
                        deviceManager.GetDevices(devices, ref count);
                        // Every device on the refreshed list is opened, not just the one that
                        // arrived, so a new arrival with two devices attached opens both.
                        foreach (var device in devices) {
                            var portableDevice = new PortableDeviceClass();
                            IPortableDeviceValues propertyAttributes = (IPortableDeviceValues)new PortableDeviceValuesClass();
                            portableDevice.Open(device, propertyAttributes);
                            try {
                                var friendlyName = this.GetStringProperty(portableDevice, PortableDevicePKeys.WPD_DEVICE_FRIENDLY_NAME);
                                var deviceType = this.GetUnsignedIntegerProperty(portableDevice, PortableDevicePKeys.WPD_DEVICE_TYPE);
                            }
                            finally {
                                // Closing in finally releases the device even when reading a
                                // property throws.
                                portableDevice.Close();
                            }

                        }
                    }

                }

            }
        }

        public void Shutdown() {
            if (this.IsIntialized) {//fast check
                lock (syncRoot) {
                    if (this.IsIntialized) {//double checked locking
                        // Dispose sets messageSink to null, which turns IsIntialized false; the
                        // nested lock in IsIntialized is re-entered on the same thread, so it does
                        // not block here.
                        this.Dispose();
                    }
                }
            }
        }

        public void Dispose() {
            // The notification is unregistered only while the sink is still alive, and the field
            // is nulled either way, so a second Dispose does nothing.
            if (messageSink != null && !messageSink.IsDisposed) {
                API.UnregisterDeviceNotification(notificationHandle);
                messageSink.Dispose();
            }
            messageSink = null;
        }

        public Boolean IsIntialized {
            get {
                lock (syncRoot) {
                    return messageSink != null;
                }
            }
        }
    }
}
