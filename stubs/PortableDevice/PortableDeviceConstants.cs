// Stand-in for Windows' WPD property keys (PortableDeviceConstants): the two device property keys the program reads.
using PortableDeviceApiLib;

namespace PortableDeviceConstants
{
    public static class PortableDevicePKeys
    {
        public static readonly _tagpropertykey WPD_DEVICE_FRIENDLY_NAME = new _tagpropertykey();

        public static readonly _tagpropertykey WPD_DEVICE_TYPE = new _tagpropertykey();
    }
}
