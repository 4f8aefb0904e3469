// Stand-in for Windows' WPD API type library (PortableDeviceApiLib): a device manager that finds no device.
namespace PortableDeviceApiLib
{
    /// <summary>
    /// Identifies one device property.
    /// </summary>
    public struct _tagpropertykey
    {
    }

    public interface IPortableDeviceKeyCollection
    {
    }

    public interface IPortableDeviceValues
    {
        void GetStringValue(ref _tagpropertykey key, out string value);

        void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint value);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string objectId, IPortableDeviceKeyCollection keys, out IPortableDeviceValues values);
    }

    public interface IPortableDeviceContent
    {
        void Properties(out IPortableDeviceProperties properties);
    }

    public interface IPortableDevice
    {
    }

    /// <summary>
    /// No device exists here, so none can be opened.
    /// </summary>
    public class PortableDeviceClass
    {
        public void Open(string pnpDeviceId, IPortableDeviceValues clientInfo)
        {
            throw new System.ArgumentException("No portable device has this id.", "pnpDeviceId");
        }

        public void Content(out IPortableDeviceContent content)
        {
            throw new System.InvalidOperationException("The device is not open.");
        }

        public void Close()
        {
        }
    }

    public interface PortableDeviceManager
    {
        void RefreshDeviceList();

        /// <summary>
        /// Sets count to the number of devices and fills pnpDeviceIds when given.
        /// </summary>
        void GetDevices(string[] pnpDeviceIds, ref uint count);
    }

    /// <summary>
    /// Reports no device.
    /// </summary>
    public class PortableDeviceManagerClass : PortableDeviceManager
    {
        public void RefreshDeviceList()
        {
        }

        public void GetDevices(string[] pnpDeviceIds, ref uint count)
        {
            count = 0;
        }
    }
}
