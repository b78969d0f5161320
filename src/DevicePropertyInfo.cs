using System.Collections.Generic;

namespace Usb_Driver_Installer
{
    /// <summary>
    /// One property that DeviceNode read: its raw bytes, its value and its CM_DRP_ index.
    /// </summary>
    public class DevicePropertyInfo
    {
        public List<byte> PropertyInfo { get; set; }
        public object PropertyValue { get; set; }
        public int PropertyIndex { get; set; }
    }
}
