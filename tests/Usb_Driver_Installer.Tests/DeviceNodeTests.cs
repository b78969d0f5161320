/*
 * Tests DeviceNode against machine files in which each line is one device as semicolon-separated
 * property assignments, with each two spaces of leading indentation placing a line one level below
 * the last less-indented line. ReadMachine connects to such a file, finds its root and wraps it in
 * a DeviceNode, and each test then checks children, string properties, the class GUID, the install
 * state or what Dispose leaves behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Usb_Driver_Installer.Tests
{
    public class DeviceNodeTests
    {
        /// <summary>
        /// Writes the lines as a machine file for the cfgmgr32 stand-in and reads its tree, as the
        /// example does.
        /// </summary>
        static DeviceNode ReadMachine(params string[] lines)
        {
            // A random file name keeps tests that run in parallel from sharing a machine file.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllLines(path, lines);
            IntPtr machine, root;
            // The file path goes in the UNC server name argument, and 0 is the success code.
            Assert.Equal(0, Win32Apis.CM_Connect_Machine(path, out machine));
            // The file is deleted straight after connecting, so locating the root and walking the
            // tree must work from what the connect call already read.
            File.Delete(path);
            Assert.Equal(0, Win32Apis.CM_Locate_DevNode_Ex(out root, null, 0, machine));
            // The root has no parent, hence null.
            return new DeviceNode(root, null, machine);
        }

        static string[] Descriptions(DeviceNode node)
        {
            // Relies on ToString giving the description, as the identity test checks.
            return node.Children.Select(child => child.ToString()).ToArray();
        }

        [Fact]
        public void WalksTheWholeTreeInFileOrder()
        {
            // Bus and Disk sit at one indent under Root and Hub at two, so Hub is Bus's only
            // child; the extra root properties do not affect the tree.
            DeviceNode root = ReadMachine(
                "DEVICEDESC=Root;COMPATIBLEIDS=ROOT\\A,ROOT\\B;UI_NUMBER=7;LEGACYBUSTYPE=5",
                "  DEVICEDESC=Bus;REMOVAL_POLICY=3;REMOVAL_POLICY_HW_DEFAULT=2",
                "    DEVICEDESC=Hub",
                "  DEVICEDESC=Disk");

            // Children come back in the order their lines appear, matching a first-child then
            // next-sibling walk.
            Assert.Equal(new[] { "Bus", "Disk" }, Descriptions(root));
            Assert.Equal(new[] { "Hub" }, Descriptions(root.Children[0]));
            Assert.Empty(root.Children[0].Children[0].Children);
            Assert.Empty(root.Children[1].Children);
        }

        [Fact]
        public void ReadsTheIdentityAndGivesEmptyForAMissingOrOversizedProperty()
        {
            DeviceNode root = ReadMachine(
                "DEVICEDESC=USB Root Hub;MFG=(Standard USB HUBs);HARDWAREID=USB\\ROOT_HUB30,USB\\ROOT_HUB;CLASS=USB",
                "  DEVICEDESC=Port",
                "  DEVICEDESC=" + new string('D', 1 << 20));

            Assert.Equal("USB Root Hub", root.Description);
            Assert.Equal("USB Root Hub", root.ToString());
            Assert.Equal("(Standard USB HUBs)", root.Manufacturer);
            // Of the comma-separated hardware ids only the first, USB\ROOT_HUB30, is returned.
            Assert.Equal("USB\\ROOT_HUB30", root.HardwareId);
            Assert.Equal("USB", root.ClassName);
            Assert.Equal(String.Empty, root.Children[0].Manufacturer);
            Assert.Equal(String.Empty, root.Children[1].Description);
        }

        [Fact]
        public void ParsesTheClassGuidOnlyFromALongValidString()
        {
            // Only the first value is a full 38-character braced GUID; the second is too short and
            // the third is long enough but does not parse, so both give Guid.Empty.
            DeviceNode root = ReadMachine(
                "CLASSGUID={36fc9e60-c465-11cf-8056-444553540000}",
                "  CLASSGUID={36fc9e60-c465-11cf}",
                "  CLASSGUID=a class that is no guid, though long enough");

            Assert.Equal(new Guid("36fc9e60-c465-11cf-8056-444553540000"), root.ClassGuid);
            Assert.Equal(Guid.Empty, root.Children[0].ClassGuid);
            Assert.Equal(Guid.Empty, root.Children[1].ClassGuid);
        }

        [Fact]
        public void ReadsTheInstallStateAndGivesNullWhereThereIsNone()
        {
            // 2 maps to FailedInstall; a node with no INSTALL_STATE yields null rather than
            // Installed, which is 0.
            DeviceNode root = ReadMachine("INSTALL_STATE=2", "  DEVICEDESC=New");

            Assert.Equal(Win32Apis.DeviceInstallState.FailedInstall, root.InstallState);
            Assert.Null(root.Children[0].InstallState);
        }

        [Fact]
        public void AnUnreadNodeHasNoPropertiesAndNoChildren()
        {
            // Zero handles for both node and machine: every string property reads as empty and
            // there are no children, with no exception thrown.
            DeviceNode node = new DeviceNode(IntPtr.Zero, null, IntPtr.Zero);

            Assert.Equal(String.Empty, node.Description);
            Assert.Equal(String.Empty, node.Manufacturer);
            Assert.Equal(String.Empty, node.HardwareId);
            Assert.Equal(String.Empty, node.ClassName);
            Assert.Empty(node.Children);
        }

        [Fact]
        public void DisposeClearsTheProperties()
        {
            DeviceNode node = ReadMachine("DEVICEDESC=Disk");

            // After Dispose the node that had read "Disk" gives an empty description.
            node.Dispose();

            Assert.Equal(String.Empty, node.Description);
        }
    }
}
