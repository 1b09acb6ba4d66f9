// The host's part for the example: registers the add-in as regasm does, loads it into the SolidWorks stand-in
// as SolidWorks does on start, opens a small part with two cut lists, prints the add-in's popup menu for two
// selections, then unloads and unregisters it.
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The registry key under HKLM where registration writes one subkey per add-in. Each subkey
        /// is named by the add-in class's GUID, and its default value is read below as the
        /// load-on-start flag.
        /// </summary>
        private const string AddInsKey = "SOFTWARE\\SolidWorks\\AddIns";

        public static void Main()
        {
            // Registration runs first, because the loop below reads only the subkeys that it has
            // just written.
            Type AddInType = typeof(DrawingGenerator.Application);
            CallRegistrationFunction(AddInType, typeof(ComRegisterFunctionAttribute));
            var Host = new SldWorks();
            // This stays null unless some subkey has the value 1, and the unloading step further
            // down uses it without a check.
            ISwAddin AddIn = null;
            using (RegistryKey AddIns = Registry.LocalMachine.OpenSubKey(AddInsKey))
            {
                foreach (string Name in AddIns.GetSubKeyNames())
                {
                    using (RegistryKey Key = AddIns.OpenSubKey(Name))
                    {
                        Console.WriteLine($"Registered: HKLM\\{AddInsKey}\\{Name} = {Key.GetValue(null)}, Title \"{Key.GetValue("Title")}\", Description \"{Key.GetValue("Description")}\"");
                        // GetValue returns a boxed object, so Equals compares the values; only
                        // subkeys with the value 1 are loaded, and the others are only printed.
                        if (Equals(Key.GetValue(null), 1))
                        {
                            // The subkey name is parsed as a GUID and matched against the GUID of
                            // each type in the add-in's assembly; First throws when no type
                            // matches.
                            Type Type = AddInType.Assembly.GetTypes().First(Candidate => Candidate.GUID == Guid.Parse(Name));
                            AddIn = (ISwAddin)Activator.CreateInstance(Type);
                            Console.WriteLine($"Loading {Type.FullName}: ConnectToSW returned {AddIn.ConnectToSW(Host, 1)}");
                        }
                    }
                }
            }

            PartDoc Part = SamplePart();
            Host.Activate(Part);
            // A type other than "SOLIDBODY" looks the name up among the part's features,
            // sub-features included. With Append false, each selection replaces the one before it,
            // so each menu sees one item.
            Part.Extension.SelectByID2("Solid Bodies", "BDYFOLDER", 0, 0, 0, false, 0, null, 0);
            PrintPopupMenu(Host, "the solid bodies folder");
            Part.Extension.SelectByID2("Plate", "SOLIDBODY", 0, 0, 0, false, 0, null, 0);
            PrintPopupMenu(Host, "the body Plate");

            Console.WriteLine($"Unloading: DisconnectFromSW returned {AddIn.DisconnectFromSW()}");
            CallRegistrationFunction(AddInType, typeof(ComUnregisterFunctionAttribute));
            using (RegistryKey AddIns = Registry.LocalMachine.OpenSubKey(AddInsKey))
            {
                Console.WriteLine($"Unregistered: {AddIns.GetSubKeyNames().Length} add-in keys left");
            }
        }

        private static void CallRegistrationFunction(Type AddInType, Type Attribute)
        {
            // Both public and non-public static methods are searched, and the first one carrying
            // the attribute is called with the add-in type as its only argument. First throws if
            // there is none.
            AddInType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(Method => Method.IsDefined(Attribute))
                .Invoke(null, new object[] { AddInType });
        }

        private static void PrintPopupMenu(SldWorks Host, string Selection)
        {
            Console.WriteLine($"Popup menu for {Selection}:");
            foreach (var Item in Host.ShowPopupMenu())
            {
                // Only the value 1 prints as enabled; any other value prints as disabled.
                Console.WriteLine($"  {Item.Key}: {(Item.Value == 1 ? "enabled" : "disabled")} ({Item.Value})");
            }
        }

        /// <summary>
        /// A saved part of two bodies, each in a cut list of the solid bodies folder.
        /// </summary>
        private static PartDoc SamplePart()
        {
            // Box holds the smallest x, y and z, then the largest: a plate of 0.2 by 0.01 by 0.1.
            var Plate = new Body2 { Name = "Plate", Box = new[] { 0, 0, 0, 0.2, 0.01, 0.1 } };
            // The tube is 0.04 by 0.3 by 0.04, starting at y 0.01 on top of the plate, from y 0.01
            // to 0.31.
            var Tube = new Body2 { Name = "Tube", Box = new[] { 0, 0.01, 0, 0.04, 0.31, 0.04 } };
            var Part = new PartDoc { PathName = "C:\\Parts\\Frame.SLDPRT", Bodies = { Plate, Tube } };
            var Folder = new Feature { Name = "Solid Bodies", TypeName = "SolidBodyFolder", Specific = new BodyFolder { Type = (int)swBodyFolderTypes_e.swSolidBodyFolder, Bodies = { Plate, Tube } } };
            foreach (Body2 Body in Part.Bodies)
            {
                // Each name is numbered from the count so far, giving Cut-List-Item1 for Plate and
                // Cut-List-Item2 for Tube.
                Folder.SubFeatures.Add(new Feature { Name = $"Cut-List-Item{Folder.SubFeatures.Count + 1}", TypeName = "CutListFolder", Specific = new BodyFolder { Type = (int)swBodyFolderTypes_e.swCutListFolder, Bodies = { Body } } });
            }
            Part.Features.Add(Folder);
            return Part;
        }
    }
}
