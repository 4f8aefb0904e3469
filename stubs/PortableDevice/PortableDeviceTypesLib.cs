// Stand-in for Windows' WPD types type library (PortableDeviceTypesLib): an empty property value bag.
using System.Collections.Generic;
using PortableDeviceApiLib;

namespace PortableDeviceTypesLib
{
    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        public void GetStringValue(ref _tagpropertykey key, out string value)
        {
            throw new KeyNotFoundException("The value bag holds no value for this key.");
        }

        public void GetUnsignedIntegerValue(ref _tagpropertykey key, out uint value)
        {
            throw new KeyNotFoundException("The value bag holds no value for this key.");
        }
    }
}
