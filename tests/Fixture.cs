using DrawingGenerator;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DrawingGenerator.Tests
{
    /// <summary>
    /// The host with the add-in loaded as SolidWorks loads it, its template preferences pointed at the templates
    /// shipped with the stand-in, and small parts to open in it.
    /// </summary>
    public class Fixture
    {
        public static readonly double[] Turned = { 0, 1, 0, -1, 0, 0, 0, 0, 1 };
        public readonly SldWorks Host = new SldWorks();
        public readonly Application AddIn = new Application();

        public Fixture()
        {
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swFileTemplateDrawing] = Template("Drawing.drwdot");
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swBomTemplate] = Template("CutList.sldwldtbt");
            Assert.True(AddIn.ConnectToSW(Host, 1));
        }

        public string LastMessage => Host.Messages.Last();

        public static string Template(string Name) => Path.Combine(AppContext.BaseDirectory, "Templates", Name);

        public static Body2 Body(string Name, double X, double Y, double Z) => new Body2 { Name = Name, Box = new[] { 0, 0, 0, X, Y, Z } };

        /// <summary>
        /// Opens a saved part of the bodies, each in a cut list of the solid bodies folder, with the Front, Top
        /// and Right annotation views.
        /// </summary>
        public PartDoc Open(params Body2[] Bodies)
        {
            var Part = new PartDoc { PathName = "/parts/Frame.SLDPRT" };
            Part.Bodies.AddRange(Bodies);
            var Folder = new Feature { Name = "Solid Bodies", Specific = new BodyFolder { Type = (int)swBodyFolderTypes_e.swSolidBodyFolder, Bodies = Part.Bodies } };
            foreach (Body2 Body in Bodies)
            {
                Folder.SubFeatures.Add(new Feature { Name = "Cut-List-Item" + (Folder.SubFeatures.Count + 1), TypeName = "CutListFolder", CustomPropertyManager = new CustomPropertyManager(), Specific = new BodyFolder { Type = (int)swBodyFolderTypes_e.swCutListFolder, Bodies = { Body } } });
            }
            Part.Features.Add(Folder);
            foreach (string View in new[] { "Front", "Top", "Right" })
            {
                Part.AnnotationViews.Add(new AnnotationView { Name = View, Rotation = Rotation("*" + View) });
            }
            Host.Activate(Part);
            return Part;
        }

        public static double[] Rotation(string View) => ModelDoc2.StandardRotations[Array.IndexOf(ModelDoc2.StandardViewNames, View)];

        public static void Select(PartDoc Part, string Type, params string[] Names)
        {
            Part.ClearSelection2(true);
            Assert.All(Names, Name => Assert.True(Part.Extension.SelectByID2(Name, Type, 0, 0, 0, true, 0, null, 0)));
        }

        /// <summary>
        /// Stores a weld callout on the body as the Set Weld Callout View page does.
        /// </summary>
        public SolidWorks.Interop.sldworks.Attribute StoreCallout(PartDoc Part, Body2 Body, string ViewName, string Bodies)
        {
            var Callout = AddIn.Definition.CreateInstance5(Part, Body, Body.Name + " (Weld Callout)", 0, 1);
            Callout.GetParameter("ViewName").SetStringValue2(ViewName, 1, string.Empty);
            Callout.GetParameter("Bodies").SetStringValue2(Bodies, 1, string.Empty);
            return Callout;
        }
    }
}
