/*
 * Declares the Configuration Manager and SetupApi entry points used to walk a machine's device
 * tree and read each node's registry properties, plus enums that give those properties' raw
 * numbers names. A caller connects to a machine, locates the root node, steps through child and
 * sibling handles, and reads properties into a caller-supplied buffer whose byte length goes in
 * and comes back through a ref argument. The cfgmgr32 calls return a CONFIGRET code where 0 means
 * success.
 */
using System;
using System.Runtime.InteropServices;

namespace Usb_Driver_Installer
{
    /// <summary>
    /// The Configuration Manager (cfgmgr32.dll) and SetupApi (setupapi.dll) calls and codes that
    /// DeviceNode and its callers use.
    /// </summary>
    public static class Win32Apis
    {
        /// <summary>
        /// Device registry properties, numbered as the CM_DRP_ codes.
        /// </summary>
        public enum DevRegProperty : uint
        {
            /// <summary>
            /// Numbered from 1 like CM_DRP_ codes; the matching SetupApi SPDRP_ codes are one
            /// lower, so passing one of these to SetupDiGetDeviceRegistryProperty needs one
            /// subtracted first.
            /// </summary>
            DeviceDescription       = 0x01,
            HardwareId              = 0x02,
            CompatibleIds           = 0x03,
            Class                   = 0x08,
            ClassGuid               = 0x09,
            Mfg                     = 0x0C,
            UiNumber                = 0x11,
            LegacyBusType           = 0x15,
            RemovalPolicy           = 0x20,
            RemovalPolicyDefault    = 0x21,
            InstallState            = 0x23
        }

        /// <summary>
        /// CM_INSTALL_STATE.
        /// </summary>
        public enum DeviceInstallState : uint
        {
            /// <summary>
            /// Zero means installed, so a caller that needs to tell "no state read" apart has to
            /// keep that case separately rather than default to 0.
            /// </summary>
            Installed       = 0,
            NeedsReinstall  = 1,
            FailedInstall   = 2,
            FinishInstall   = 3
        }

        /// <summary>
        /// CM_REMOVAL_POLICY.
        /// </summary>
        public enum DeviceRemovalPolicy : uint
        {
            ExpectNoRemoval         = 1,
            ExpectOrderlyRemoval    = 2,
            ExpectSurpriseRemoval   = 3
        }

        /// <summary>
        /// INTERFACE_TYPE, the legacy bus type.
        /// </summary>
        public enum InterfaceType
        {
            /// <summary>
            /// Starts at -1 so that Internal is 0 and the rest count up; for example PCIBus is 5
            /// and ACPIBus is 17.
            /// </summary>
            InterfaceTypeUndefined = -1,
            Internal,
            Isa,
            Eisa,
            MicroChannel,
            TurboChannel,
            PCIBus,
            VMEBus,
            NuBus,
            PCMCIABus,
            CBus,
            MPIBus,
            MPSABus,
            ProcessorInternal,
            InternalPowerBus,
            PNPISABus,
            PNPBus,
            Vmcs,
            ACPIBus,
            /// <summary>
            /// One past the last real bus type (18), usable as an upper bound when checking a raw
            /// value.
            /// </summary>
            MaximumInterfaceType
        }

        /// <summary>
        /// With CharSet.Ansi and no exact spelling, the runtime binds the A-suffixed export, so
        /// strings are marshalled as ANSI.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Ansi)]
        public static extern int CM_Connect_Machine(string UNCServerName, out IntPtr phMachine);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Ansi)]
        public static extern int CM_Locate_DevNode_Ex(out IntPtr pdnDevInst, string pDeviceID, int ulFlags, IntPtr hMachine);

        /// <summary>
        /// The out handle is passed by ref; the call writes the first child's handle there, and a
        /// non-zero return means there is none.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_Child_Ex(ref IntPtr pdnDevInst, IntPtr dnDevInst, int ulFlags, IntPtr hMachine);

        /// <summary>
        /// Same pattern as CM_Get_Child_Ex, but it yields the next node at the same level, so a
        /// loop of these calls lists all of a parent's children in order.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_Sibling_Ex(ref IntPtr pdnDevInst, IntPtr dnDevInst, int ulFlags, IntPtr hMachine);

        /// <summary>
        /// The data type pointer may be IntPtr.Zero when the type is not wanted; pulLength carries
        /// the buffer size in bytes in and the size written or needed out.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Ansi)]
        public static extern int CM_Get_DevNode_Registry_Property_Ex(IntPtr dnDevInst, int ulProperty, IntPtr pulRegDataType, IntPtr Buffer, ref uint pulLength, int ulFlags, IntPtr hMachine);

        /// <summary>
        /// CharSet.Auto picks the wide export on Windows, and SetLastError lets a false return be
        /// explained through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
        /// <summary>
        /// Must be set to the struct's marshalled size before the struct is passed to SetupApi; the
        /// IntPtr field makes that size differ between 32-bit and 64-bit processes.
        /// </summary>
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }
}
