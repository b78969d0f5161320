using System;
using Usb_Driver_Installer;

namespace DeviceTree
{
    /// <summary>
    /// Prints a machine's device tree, one node a line, indented two spaces a level. The first
    /// argument names the machine; without it, the local machine is read.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string machineName = args.Length > 0 ? args[0] : null;
            IntPtr machine;
            IntPtr root = IntPtr.Zero;

            int result = Win32Apis.CM_Connect_Machine(machineName, out machine);
            if (result == 0)
                result = Win32Apis.CM_Locate_DevNode_Ex(out root, null, 0, machine);

            if (result != 0)
            {
                Console.Error.WriteLine("{0}: CONFIGRET 0x{1:X2}", machineName ?? "local machine", result);
                return 1;
            }

            using (DeviceNode tree = new DeviceNode(root, null, machine))
            {
                Print(tree, 0);
            }

            return 0;
        }

        static void Print(DeviceNode node, int depth)
        {
            Console.WriteLine("{0}{1} | {2} | {3} | {4} | {5} | {6}", new string(' ', 2 * depth), node,
                node.Manufacturer, node.HardwareId, node.ClassName, node.ClassGuid, node.InstallState);

            foreach (DeviceNode child in node.Children)
                Print(child, depth + 1);
        }
    }
}
