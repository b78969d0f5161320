/*
 * Builds an in-memory tree of Windows device nodes through the configuration manager and caches
 * each node's registry properties at construction. When the machine handle is nonzero, the
 * constructor reads property indexes 0 to 63 into dictionaries keyed by index. It then walks the
 * first-child and sibling chain and constructs a DeviceNode for each child, which repeats the same
 * work, so the whole subtree below a root is loaded eagerly and depth first. Children reuse their
 * parent's machine handle. The public getters only look up cached values and return String.Empty
 * for absent ones, so no system call happens after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Usb_Driver_Installer
{
    public class DeviceNode : IDisposable
    {
        #region SetupApi codes
        /// <summary>
        /// Return codes of the configuration manager CM_ functions. Results here are compared
        /// against CR_SUCCESS, CR_NO_SUCH_VALUE and CR_INVALID_PROPERTY.
        /// </summary>
        private const int CR_SUCCESS                    = 0x00000000;
        private const int CR_DEFAULT                    = 0x00000001;
        private const int CR_OUT_OF_MEMORY              = 0x00000002;
        private const int CR_INVALID_POINTER            = 0x00000003;
        private const int CR_INVALID_FLAG               = 0x00000004;
        private const int CR_INVALID_DEVNODE            = 0x00000005;
        /// <summary>
        /// The DEVINST names are aliases that share the DEVNODE values, so both spellings compare
        /// equal.
        /// </summary>
        private const int CR_INVALID_DEVINST            = CR_INVALID_DEVNODE;
        private const int CR_INVALID_RES_DES            = 0x00000006;
        private const int CR_INVALID_LOG_CONF           = 0x00000007;
        private const int CR_INVALID_ARBITRATOR         = 0x00000008;
        private const int CR_INVALID_NODELIST           = 0x00000009;
        private const int CR_DEVNODE_HAS_REQS           = 0x0000000A;
        private const int CR_DEVINST_HAS_REQS           = CR_DEVNODE_HAS_REQS;
        private const int CR_INVALID_RESOURCEID         = 0x0000000B;
        private const int CR_DLVXD_NOT_FOUND            = 0x0000000C;
        private const int CR_NO_SUCH_DEVNODE            = 0x0000000D;
        private const int CR_NO_SUCH_DEVINST            = CR_NO_SUCH_DEVNODE;
        private const int CR_NO_MORE_LOG_CONF           = 0x0000000E;
        private const int CR_NO_MORE_RES_DES            = 0x0000000F;
        private const int CR_ALREADY_SUCH_DEVNODE       = 0x00000010;
        private const int CR_ALREADY_SUCH_DEVINST       = CR_ALREADY_SUCH_DEVNODE;
        private const int CR_INVALID_RANGE_LIST         = 0x00000011;
        private const int CR_INVALID_RANGE              = 0x00000012;
        private const int CR_FAILURE                    = 0x00000013;
        private const int CR_NO_SUCH_LOGICAL_DEV        = 0x00000014;
        private const int CR_CREATE_BLOCKED             = 0x00000015;
        private const int CR_NOT_SYSTEM_VM              = 0x00000016;
        private const int CR_REMOVE_VETOED              = 0x00000017;
        private const int CR_APM_VETOED                 = 0x00000018;
        private const int CR_INVALID_LOAD_TYPE          = 0x00000019;
        private const int CR_BUFFER_SMALL               = 0x0000001A;
        private const int CR_NO_ARBITRATOR              = 0x0000001B;
        private const int CR_NO_REGISTRY_HANDLE         = 0x0000001C;
        private const int CR_REGISTRY_ERROR             = 0x0000001D;
        private const int CR_INVALID_DEVICE_ID          = 0x0000001E;
        private const int CR_INVALID_DATA               = 0x0000001F;
        private const int CR_INVALID_API                = 0x00000020;
        private const int CR_DEVLOADER_NOT_READY        = 0x00000021;
        private const int CR_NEED_RESTART               = 0x00000022;
        private const int CR_NO_MORE_HW_PROFILES        = 0x00000023;
        private const int CR_DEVICE_NOT_THERE           = 0x00000024;
        private const int CR_NO_SUCH_VALUE              = 0x00000025;
        private const int CR_WRONG_TYPE                 = 0x00000026;
        private const int CR_INVALID_PRIORITY           = 0x00000027;
        private const int CR_NOT_DISABLEABLE            = 0x00000028;
        private const int CR_FREE_RESOURCES             = 0x00000029;
        private const int CR_QUERY_VETOED               = 0x0000002A;
        private const int CR_CANT_SHARE_IRQ             = 0x0000002B;
        private const int CR_NO_DEPENDENT               = 0x0000002C;
        private const int CR_SAME_RESOURCES             = 0x0000002D;
        private const int CR_NO_SUCH_REGISTRY_KEY       = 0x0000002E;
        private const int CR_INVALID_MACHINENAME        = 0x0000002F;
        private const int CR_REMOTE_COMM_FAILURE        = 0x00000030;
        private const int CR_MACHINE_UNAVAILABLE        = 0x00000031;
        private const int CR_NO_CM_SERVICES             = 0x00000032;
        private const int CR_ACCESS_DENIED              = 0x00000033;
        private const int CR_CALL_NOT_IMPLEMENTED       = 0x00000034;
        private const int CR_INVALID_PROPERTY           = 0x00000035;
        private const int CR_DEVICE_INTERFACE_ACTIVE    = 0x00000036;
        private const int CR_NO_SUCH_DEVICE_INTERFACE   = 0x00000037;
        private const int CR_INVALID_REFERENCE_STRING   = 0x00000038;
        private const int CR_INVALID_CONFLICT_LIST      = 0x00000039;
        private const int CR_INVALID_INDEX              = 0x0000003A;
        private const int CR_INVALID_STRUCTURE_SIZE     = 0x0000003B;
        #endregion
        /// <summary>
        /// Decoded value per property index, holding only successful reads. GetProperty reads from
        /// it, so a missing key means the read failed or was skipped.
        /// </summary>
        readonly Dictionary<int, object> deviceProperties = new Dictionary<int,object>();
        /// <summary>
        /// Bytes copied for each stored property, at most 2048 per entry, keyed like
        /// deviceProperties.
        /// </summary>
        readonly Dictionary<int, List<byte>> devicePropertiesRaw = new Dictionary<int,List<byte>>();
        /// <summary>
        /// Pairs the raw bytes with the decoded value and the index for each stored property.
        /// </summary>
        readonly Dictionary<int, DevicePropertyInfo> devicePropertiesInfo = new Dictionary<int,DevicePropertyInfo>();
        /// <summary>
        /// Filled by EnumerateChildren in the order CM_Get_Sibling_Ex reports them. Each entry
        /// already holds its own subtree.
        /// </summary>
        readonly List<DeviceNode> children = new List<DeviceNode>();

		readonly IntPtr deviceHandle = IntPtr.Zero;
		/// <summary>
		/// When this is zero, the constructor skips all enumeration, so the node has no properties
		/// or children.
		/// </summary>
		readonly IntPtr machineHandle = IntPtr.Zero;
		readonly DeviceNode parentDevice;

		/// <summary>
		/// Used for child nodes, which take the parent's machine handle. parentDevice is
		/// dereferenced before the body runs, so a null parent throws NullReferenceException.
		/// </summary>
		public DeviceNode(IntPtr deviceHandle, DeviceNode parentDevice)
			: this(deviceHandle, parentDevice, parentDevice.machineHandle)
		{

		}

		public DeviceNode(IntPtr deviceHandle, DeviceNode parentDevice, IntPtr machineHandle)
		{
			this.deviceHandle = deviceHandle;
			this.machineHandle = machineHandle;
			this.parentDevice = parentDevice;

			// Properties are read before children are built. Each child's constructor recurses, so
			// the recursion depth grows with the depth of the device tree.
			if (machineHandle != IntPtr.Zero)
			{
				EnumerateDeviceProperties();
				EnumerateChildren();
			}
		}

        public object Description
        {
            get
            {
                return GetProperty(Win32Apis.DevRegProperty.DeviceDescription);
            }
        }

        public object Manufacturer
        {
            get
            {
                return GetProperty(Win32Apis.DevRegProperty.Mfg);
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by callers alter this node's
        /// tree.
        /// </summary>
        public List<DeviceNode> Children
        {
            get
            {
                return children;
            }
        }

        /// <summary>
        /// The cached value comes from the default string branch, so it holds only the text before
        /// the first null character. An absent property gives an empty string.
        /// </summary>
        public string HardwareId
        {
            get
            {
                return GetProperty(Win32Apis.DevRegProperty.HardwareId).ToString();
            }
        }

        public string ClassName
        {
            get
            {
                return GetProperty(Win32Apis.DevRegProperty.Class).ToString();
            }
        }

        public Win32Apis.DeviceInstallState? InstallState
        {
            get
            {
                // When the property is absent, GetProperty returns String.Empty and this gives null.
                return GetProperty(Win32Apis.DevRegProperty.InstallState) as Win32Apis.DeviceInstallState?;
            }
        }

        public Guid ClassGuid
        {
            get
            {
                // The class GUID is stored as text by the default ANSI branch. For example, a
                // 38-character braced GUID string passes the length check and is parsed, while a
                // 10-character string is left as the all-zero Guid.
                object obj = GetProperty(Win32Apis.DevRegProperty.ClassGuid);

                Guid result = new Guid();

                if (obj is string)
                {
                    string obj_str = obj as string;

                    // A Guid has 32 hex digits, so shorter strings are not parsed and give the
                    // all-zero Guid.
                    if (obj_str.Length >= 32)
                    {
                        try
                        {
                            result = new Guid(obj_str);
                        }
                        catch
                        {
                            result = new Guid();
                        }
                    }
                }

                return result;
            }
        }

        public override string ToString()
        {
            // Throws nothing for an absent description, because GetProperty returns String.Empty
            // in that case.
            return Description.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only deviceProperties is cleared. After disposal, the getters return String.Empty, and
        /// InstallState null.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.deviceProperties.Clear();
            }
        }

        /// <summary>
        /// Reads indexes 1 to 64 through SetupDiGetDeviceRegistryProperty and stores each
        /// successful read in deviceProperties only, as a platform string, whatever the property's
        /// real type.
        /// </summary>
        void EnumerateDeviceProperties(SP_DEVINFO_DATA devinfo)
        {            
            for (int value = 1; value <= 64; value++)
            {
                // Each index gets its own 2048-byte buffer, which is freed right after the call
                // whether or not the call succeeded.
                IntPtr buffer = Marshal.AllocHGlobal(2048);
                uint type = 1;
                uint length = 0;

                bool status = Win32Apis.SetupDiGetDeviceRegistryProperty(deviceHandle, ref devinfo, (uint)value, out type, buffer, 2048, out length);

                if (status)
                {
                    //we got a string
                    String str_data = Marshal.PtrToStringAuto(buffer);
                    deviceProperties.Add(value, str_data);
                }

                Marshal.FreeHGlobal(buffer);
            }
        }

        
        void EnumerateDeviceProperties()
        {
            // i serves both as the CM property code and as the dictionary key, and it is cast to
            // DevRegProperty for decoding. Each index is visited once, so the Add calls below
            // never see a duplicate key.
            for (int i = 0; i < 64; i++)
            {
                uint bufferSize = 2048;

                IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);

                // bufferSize is passed by ref, so on success it holds the number of bytes written,
                // and on CR_BUFFER_SMALL the size needed. Capped at 2048, it sizes buffer_bytes below.
                int getDevNodeResult = Win32Apis.CM_Get_DevNode_Registry_Property_Ex(deviceHandle, i, IntPtr.Zero, buffer, ref bufferSize, 0, machineHandle);

                if (getDevNodeResult == CR_NO_SUCH_VALUE || getDevNodeResult == CR_INVALID_PROPERTY)//if they're relevant: Ignore these 2, they're output a lot on system, but either aren't applicable to devices or aren't worth fetching
                {
                    Marshal.FreeHGlobal(buffer);
                    continue;
                }

                if (getDevNodeResult != CR_INVALID_PROPERTY)
                {
                    object value = null;

                    // Only the bytes reported by the call are copied. For example, a 4-byte
                    // numeric property sets bufferSize to 4, which gives a 4-element array.
                    byte[] buffer_bytes = new byte[Math.Min(bufferSize, 2048)];
                    Marshal.Copy(buffer, buffer_bytes, 0, buffer_bytes.Length);

                    if (getDevNodeResult == CR_SUCCESS)
                    {
                        // Numeric properties are decoded from the first four bytes as UInt32 and,
                        // where an enum fits, cast to it. Every other property falls through to
                        // the string default.
                        switch ((Win32Apis.DevRegProperty)i)
                        {                           
                            case Win32Apis.DevRegProperty.CompatibleIds:
                                value = Translator.ByteArrayToAsciiString(buffer_bytes);
                                break;

                            case Win32Apis.DevRegProperty.UiNumber:
                                value = BitConverter.ToUInt32(buffer_bytes, 0);
                                break;                              

                            case Win32Apis.DevRegProperty.InstallState:
                                value = (Win32Apis.DeviceInstallState)BitConverter.ToUInt32(buffer_bytes, 0);
                                break;

                            case Win32Apis.DevRegProperty.RemovalPolicyDefault:
                            case Win32Apis.DevRegProperty.RemovalPolicy:
                                value = (Win32Apis.DeviceRemovalPolicy)BitConverter.ToUInt32(buffer_bytes, 0);
                                break;

                            case Win32Apis.DevRegProperty.LegacyBusType:
                                value = (Win32Apis.InterfaceType)BitConverter.ToUInt32(buffer_bytes, 0);
                                break;

                            default:
                                // Reads from the unmanaged buffer up to the first null character,
                                // so only the first entry of a list of null-separated strings is
                                // kept.
                                value = Marshal.PtrToStringAnsi(buffer);
                                break;
                        }
                    }

                    // Any other failure code, such as CR_BUFFER_SMALL, stores nothing, so that
                    // property later reads as String.Empty.
                    if (getDevNodeResult == CR_SUCCESS)
                    {
                        deviceProperties.Add(i, value);
                        devicePropertiesRaw.Add(i, buffer_bytes.ToList());
                        devicePropertiesInfo.Add(i, new DevicePropertyInfo() { PropertyInfo = buffer_bytes.ToList(), PropertyValue = value, PropertyIndex = i });
                    }

                    Marshal.FreeHGlobal(buffer);
                }
            }

        }

		/// <summary>
		/// Walks the children as a linked chain: one first-child call, then a sibling call from
		/// each child until the sibling call fails.
		/// </summary>
		void EnumerateChildren()
		{
			IntPtr child = IntPtr.Zero;

			// Any failure, including having no child, leaves this node as a leaf with an empty
			// children list.
			if (Win32Apis.CM_Get_Child_Ex(ref child, this.deviceHandle, 0, machineHandle) != CR_SUCCESS)
				return;

			IntPtr sibling = child;


			IntPtr next_sibling = IntPtr.Zero;

			while (true)
			{
				// Constructing the child reads its properties and recurses into its own children
				// before the next sibling is fetched.
				DeviceNode node = new DeviceNode(sibling, this);
				children.Add(node);

				// A non-success result marks the end of the chain, and the last child has already
				// been added.
				if (Win32Apis.CM_Get_Sibling_Ex(ref next_sibling, sibling, 0, machineHandle) != CR_SUCCESS)
					return;

				sibling = next_sibling;
			}
		}

        /// <summary>
        /// Returns String.Empty rather than null for any index not in deviceProperties. This
        /// includes reads that failed, skipped indexes and every index after Dispose, so callers
        /// can call ToString safely.
        /// </summary>
        object GetProperty(int index)
        {
            object value;
            if (!deviceProperties.TryGetValue(index, out value))
                return String.Empty;

            return value;
        }

        object GetProperty(Win32Apis.DevRegProperty devRegProperty)
        {
            return GetProperty((int)devRegProperty);
        }
    }
}
