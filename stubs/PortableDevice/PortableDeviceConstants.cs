// Stand-in for Windows' WPD property keys (PortableDeviceConstants): keys that tell the two device properties apart here.
using System;
using PortableDeviceApiLib;

namespace PortableDeviceConstants
{
    public static class PortableDevicePKeys
    {
        private static readonly Guid DeviceProperties = new Guid("5C6D3E2A-0B7F-4E1C-9A8D-2F4B6E8C1D3A");

        public static readonly _tagpropertykey WPD_DEVICE_FRIENDLY_NAME = new _tagpropertykey { fmtid = DeviceProperties, pid = 1 };

        public static readonly _tagpropertykey WPD_DEVICE_TYPE = new _tagpropertykey { fmtid = DeviceProperties, pid = 2 };
    }
}
