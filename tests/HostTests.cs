/*
 * Tests the add-in class Application as the SolidWorks host sees it. It checks that COM
 * registration writes the add-in's registry key and unregistration removes it. It checks what
 * loading sets up: the attribute definition, the popup items, and the licence request that is
 * refused. The remaining tests cover a second load into the same host and the enable states of the
 * menu items. All tests except the registry one use the AddIn and Host that the Fixture base has
 * already connected.
 */
using Microsoft.Win32;
using SolidWorks.Interop.swconst;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace DrawingGenerator.Tests
{
    public class HostTests : Fixture
    {
        /// <summary>
        /// Finds the first static non-public method of Application marked with the given attribute
        /// and calls it with typeof(Application) as its one argument, the Type that COM
        /// registration passes to such methods.
        /// </summary>
        private static void CallRegistrationFunction(Type Attribute)
        {
            typeof(Application).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(Method => Method.IsDefined(Attribute)).Invoke(null, new object[] { typeof(Application) });
        }

        [Fact]
        public void RegisterWritesTheAddInKeyAndUnregisterRemovesIt()
        {
            // The "b" format puts the Guid in braces, so the key name is "{xxxxxxxx-xxxx-...}".
            string Key = string.Format("SOFTWARE\\SolidWorks\\AddIns\\{0:b}", typeof(Application).GUID);
            CallRegistrationFunction(typeof(ComRegisterFunctionAttribute));
            using (RegistryKey AddIn = Registry.LocalMachine.OpenSubKey(Key))
            {
                // The unnamed default value is read back as the int 1, so the assertion compares
                // two ints.
                Assert.Equal(1, AddIn.GetValue(null));
                Assert.Equal("Drawing Generator", AddIn.GetValue("Title"));
                Assert.Equal("An add-in for generating drawings for parts.", AddIn.GetValue("Description"));
            }
            CallRegistrationFunction(typeof(ComUnregisterFunctionAttribute));
            // OpenSubKey returns null for a key that no longer exists, so this proves
            // unregistration deleted the whole key.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
        }

        [Fact]
        public void LoadRegistersTheCalloutDefinitionAndThePopupItemsAndAsksForTheLicence()
        {
            Assert.True(AddIn.Definition.Registered);
            // Order matters: the parameters are compared as an ordered sequence.
            Assert.Equal(new[] { "ViewName", "Bodies" }, AddIn.Definition.Parameters);
            // Each item is projected to a tuple of select type, caption, callback name and
            // enable-method name, so both the order and every string must match.
            Assert.Equal(
                new[] { ((int)swSelectType_e.swSelBODYFOLDER, "Generate Drawing", "GenerateDrawing", "IsValidSolidBodyFolder"), ((int)swSelectType_e.swSelSOLIDBODIES, "Set Weld Callout View", "SetWeldCalloutView", "PreventMultipleSelection"), ((int)swSelectType_e.swSelSOLIDBODIES, "Delete Weld Callout View", "DeleteWeldCalloutView", "IsValidForDeletion") },
                Host.PopupItems.Select(Item => (Item.SelectType, Item.Name, Item.Callback, Item.EnableMethod)));
            Assert.False(AddIn.LicenseInstance.IsConnected());
            // The refused licence must be the only message raised while loading.
            Assert.Equal("DraftingExtensions.License.Connect error code 0x1: The licence server refused a seat of DrawingGenerator (solidworks_drawing_generator).", Host.Messages.Single());
            // Disconnecting still reports success when the licence never connected.
            Assert.True(AddIn.DisconnectFromSW());
        }

        [Fact]
        public void LoadingASecondTimeIntoTheSameHostFailsWithTheErrorMessage()
        {
            // The Fixture's add-in already owns the attribute definition in this Host, so
            // registering it again fails. The inner error 0x3 is wrapped in the outer ConnectToSW
            // error 0x8.
            Assert.False(new Application().ConnectToSW(Host, 2));
            Assert.Equal("DrawingGenerator.Application.ConnectToSW error code 0x8: DrawingGenerator.Application.ConnectToSW error code 0x3: Failed to register attribute definition.", LastMessage);
        }

        [Fact]
        public void MenuItemsAreHiddenForAWrongSelectionAndDisabledWhileTheLicenceIsRefused()
        {
            var Part = Open(Body("Plate", 0.2, 0.01, 0.1), Body("Tube", 0.04, 0.3, 0.04));
            // Collects the three enable-method results in the same order as the popup items.
            int[] States() => new[] { AddIn.IsValidSolidBodyFolder(), AddIn.PreventMultipleSelection(), AddIn.IsValidForDeletion() };
            // With nothing selected, two bodies selected, or a cut-list folder selected, every
            // check returns 4.
            Assert.Equal(new[] { 4, 4, 4 }, States());
            Select(Part, "SOLIDBODY", "Plate", "Tube");
            Assert.Equal(new[] { 4, 4, 4 }, States());
            Select(Part, "BDYFOLDER", "Cut-List-Item1");
            Assert.Equal(4, AddIn.IsValidSolidBodyFolder());
            Select(Part, "BDYFOLDER", "Solid Bodies");
            // Only the "Solid Bodies" folder passes the folder check, giving 0, the disabled state
            // that the test name ties to the refused licence.
            Assert.Equal(0, AddIn.IsValidSolidBodyFolder());
            // Running the item is rejected while the licence is refused.
            Assert.False(Host.RunPopupItem("Generate Drawing"));
            Select(Part, "SOLIDBODY", "Plate");
            // A single body shows both body items, each with state 0.
            Assert.Equal(new[] { new { Key = "Set Weld Callout View", Value = 0 }, new { Key = "Delete Weld Callout View", Value = 0 } }, Host.ShowPopupMenu().Select(Item => new { Item.Key, Item.Value }));
            Assert.False(Host.RunPopupItem("Set Weld Callout View"));
            // The refused command opened no PropertyManager page.
            Assert.Null(AddIn.CalloutUI);
        }
    }
}
