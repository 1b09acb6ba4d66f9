using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace DrawingGenerator.Tests
{
    /// <summary>
    /// Deriving from Fixture gives each test a fresh host with the add-in connected, since xUnit
    /// builds a new instance of the class for every test.
    /// </summary>
    public class GenerateDrawingTests : Fixture
    {
        // The placement area of the shipped drawing template.
        private const double XMin = 0.02, YMin = 0.06, XMax = 0.41, YMax = 0.27, XMid = (XMin + XMax) / 2, YMid = (YMin + YMax) / 2;
        /// <summary>
        /// Body boxes run from the origin to (X, Y, Z). The plate is 0.2 × 0.01 × 0.1 and the tube
        /// is tall in Y at 0.3, so the two give different view sizes.
        /// </summary>
        private readonly Body2 Plate = Body("Plate", 0.2, 0.01, 0.1);
        private readonly Body2 Tube = Body("Tube", 0.04, 0.3, 0.04);

        /// <summary>
        /// Builds a display dimension in the part's annotation view of that name, attached to one
        /// face of each given body. A name the part doesn't have leaves AnnotationView null, and no
        /// bodies gives empty attachment arrays.
        /// </summary>
        private static DisplayDimension Dimension(PartDoc Part, string Name, string View, params Body2[] AttachedTo)
        {
            return new DisplayDimension
            {
                // A dimension named R... is radial.
                Type2 = Name.StartsWith("R") ? (int)swDimensionType_e.swRadialDimension : 0,
                Dimension = new Dimension { FullName = Name },
                Annotation = new Annotation { AnnotationView = Part.AnnotationViews.FirstOrDefault(Candidate => Candidate.Name == View), AttachedEntities = AttachedTo.Select(Body => new Face2 { Body = Body }).ToArray<object>(), AttachedEntityTypes = AttachedTo.Select(Body => (int)swSelectType_e.swSelFACES).ToArray() }
            };
        }

        /// <summary>
        /// Adds a feature whose one face lies on the body, owning the dimensions. It is appended
        /// after the Solid Bodies folder, so Features[0] stays that folder in every test.
        /// </summary>
        private static Feature AddFeature(PartDoc Part, string Name, Body2 Body, params DisplayDimension[] Dimensions)
        {
            var Feature = new Feature { Name = Name, Faces = { new Face2 { Body = Body } } };
            Feature.DisplayDimensions.AddRange(Dimensions);
            Part.Features.Add(Feature);
            return Feature;
        }

        /// <summary>
        /// Does what the user does before the page opens: activate the part, select the Solid
        /// Bodies folder, run the command. The result is null when the add-in opens no page.
        /// </summary>
        private PropertyManagerPage2 OpenPage(PartDoc Part)
        {
            Host.Activate(Part);
            Select(Part, "BDYFOLDER", "Solid Bodies");
            AddIn.GenerateDrawing();
            return AddIn.GeneratorUI;
        }

        /// <summary>
        /// Presses OK. A built drawing becomes the active document, so a failure that leaves the
        /// part active gives null here.
        /// </summary>
        private DrawingDoc Generate(PartDoc Part)
        {
            OpenPage(Part).Close(true);
            return Host.IActiveDoc2 as DrawingDoc;
        }

        /// <summary>
        /// Outline indexes 0 and 2 are the x edges and 1 and 3 are the y edges, so the centre is
        /// their midpoints.
        /// </summary>
        private static double[] Centre(View View)
        {
            double[] Outline = View.GetOutline();
            return new[] { (Outline[0] + Outline[2]) / 2, (Outline[1] + Outline[3]) / 2 };
        }

        /// <summary>
        /// Compared to 6 decimals, as the positions come from floating arithmetic.
        /// </summary>
        private static void AssertCentre(double X, double Y, View View)
        {
            Assert.Equal(X, Centre(View)[0], 6);
            Assert.Equal(Y, Centre(View)[1], 6);
        }

        /// <summary>
        /// Full names of the dimensions left in the view after the add-in pruned it.
        /// </summary>
        private static string[] Kept(View View) => View.DisplayDimensions.Select(Dimension => Dimension.Dimension.FullName).ToArray();

        /// <summary>
        /// Single throws when the sheet has no view, or more than one, of that orientation.
        /// </summary>
        private static View ViewOf(Sheet Sheet, string Orientation) => Sheet.Views.Single(View => View.OrientationName == Orientation);

        [Fact]
        public void GenerateOnAnUnsavedPartWarnsAndOpensNoPage()
        {
            // An empty PathName makes the part count as unsaved.
            PartDoc Part = Open(Plate);
            Part.PathName = string.Empty;
            Assert.Null(OpenPage(Part));
            Assert.StartsWith("Failed to get the current model file name.", LastMessage);
        }

        [Fact]
        public void ThePageHasItsGroupsAndTakesTheUsersInput()
        {
            // Set before the page opens, so the page's cut list template field must come from the
            // preference at opening time.
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swBomTemplate] = "/templates/Cut.sldwldtbt";
            PropertyManagerPage2 Page = OpenPage(Open(Plate));
            // Five groups, with 6, 6, 4, 1 and 1 controls.
            Assert.Equal(new[] { "Template Paths", "Cut List Property Replacements For Model Property References", "Display Views As Shaded", "View Render Quality", "Projection Method" }, Page.Groups.Select(Group => Group.Caption));
            Assert.Equal(new[] { 6, 6, 4, 1, 1 }, Page.Groups.Select(Group => Group.Controls.Count));
            Assert.Equal(Template("Drawing.drwdot"), AddIn.DrawingTemplate);
            Assert.Equal("/templates/Cut.sldwldtbt", AddIn.CutListTemplate);
            // Inputs go through the handler by each control's resource ID, as the host would send
            // them. ShowEdges, left untouched, must stay false.
            Page.Handler.OnTextboxChanged(AddIn.CutListTemplateResourceID, "/templates/Other.sldwldtbt");
            Page.Handler.OnTextboxChanged(AddIn.TitlePropertyResourceID, "Description");
            Page.Handler.OnCheckboxCheck(AddIn.UseFirstAngleProjectionResourceID, true);
            Page.Handler.OnCheckboxCheck(AddIn.WeldCalloutViewsResourceID, true);
            Assert.Equal(("/templates/Other.sldwldtbt", "Description", true, true, false), (AddIn.CutListTemplate, AddIn.TitleProperty, AddIn.UseFirstAngleProjection, AddIn.WeldCalloutViews, AddIn.ShowEdges));
        }

        [Fact]
        public void OkOnAPartWithOneCutListBuildsItsSheet()
        {
            // A plate part with two dimensions, D1 in Front and D2 in Top. The cut list item gets
            // a Number property for the part number note.
            PartDoc Part = Open(Plate);
            AddFeature(Part, "Boss-Extrude1", Plate, Dimension(Part, "D1@Sketch1", "Front", Plate), Dimension(Part, "D2@Sketch1", "Top", Plate));
            Part.Features[0].SubFeatures[0].CustomPropertyManager.Properties["Number"] = "P-100";
            PropertyManagerPage2 Page = OpenPage(Part);
            Page.Handler.OnTextboxChanged(AddIn.PartNumberPropertyResourceID, "Number");
            Page.Handler.OnCheckboxCheck(AddIn.IsometricViewsResourceID, true);
            Page.Handler.OnCheckboxCheck(AddIn.ShowEdgesResourceID, true);
            Page.Close(true);

            // A single-body part yields one sheet: Front, Top and the requested Isometric.
            Sheet Sheet = ((DrawingDoc)Host.IActiveDoc2).Sheets.Single();
            Assert.Equal(new[] { "*Front", "*Top", "*Isometric" }, Sheet.Views.Skip(1).Select(View => View.OrientationName));
            // The chosen part number property resolves to its value. Title and material stay
            // linked to sheet properties, with the material note prefixed.
            Assert.Equal(new[] { "P-100", "$PRPSHEET:\"Title\"", "MATERIAL: $PRPSHEET:\"Material\"" }, Sheet.Views[0].Notes.Select(Note => Note.PropertyLinkedText));
            // The isometric view is the largest: 62% of the area's height at 1:1, so 0.3 / 0.62 asks for 0.48, and 1:2 is the first scale not below.
            Assert.Equal((1, 2), (Sheet.Scale1, Sheet.Scale2));
            // With XMid 0.215 and YMid 0.165, Front sits at the area's centre and Top halfway to
            // the top edge, at y 0.2175.
            AssertCentre(XMid, YMid, ViewOf(Sheet, "*Front"));
            AssertCentre(XMid, (YMid + YMax) / 2, ViewOf(Sheet, "*Top"));
            View Isometric = ViewOf(Sheet, "*Isometric");
            // The isometric view touches the area's top edge, and its centre is as far right of
            // the middle as above it.
            Assert.Equal(YMax, Math.Round(Isometric.GetOutline()[3], 6));
            Assert.Equal(Centre(Isometric)[0] - XMid, Centre(Isometric)[1] - YMid, 6);
            // Each dimension stays only in the view of its own annotation view; the isometric
            // keeps none.
            Assert.Equal(new[] { new[] { "D1@Sketch1" }, new[] { "D2@Sketch1" }, new string[0] }, Sheet.Views.Skip(1).Select(Kept));
            // The orthographic views are hidden line and the isometric is shaded. All of them show
            // edges in draft quality.
            Assert.Equal(new[] { (int)swDisplayMode_e.swHIDDEN, (int)swDisplayMode_e.swHIDDEN, (int)swDisplayMode_e.swSHADED }, Sheet.Views.Skip(1).Select(View => View.DisplayMode));
            Assert.All(Sheet.Views.Skip(1), View => Assert.True(View.ShowEdges && View.DraftQuality && !View.PrecisionQuality));
            Assert.Equal(new[] { "Plate" }, ((DispatchWrapper[])Isometric.Bodies).Select(Wrapper => ((Body2)Wrapper.WrappedObject).Name));
        }

        [Fact]
        public void OkOnAWeldmentBuildsTheOverviewThenTheCalloutThenTheCutListSheets()
        {
            // Three bodies, each in its own cut list item. D3 is attached to both Plate and Tube,
            // and D1 only to Plate.
            PartDoc Part = Open(Plate, Tube, Body("Bar", 0.3, 0.02, 0.02));
            AddFeature(Part, "Boss-Extrude1", Plate, Dimension(Part, "D1@Sketch1", "Front", Plate), Dimension(Part, "D3@Sketch1", "Front", Plate, Tube));
            // Bodies are stored as a JSON array of body names. Tube's callout is suppressed, so
            // only Plate's should give a sheet.
            StoreCallout(Part, Plate, "*Right", "[\"Plate\",\"Tube\"]");
            StoreCallout(Part, Tube, "*Top", "[\"Tube\",\"Bar\"]");
            Part.FeatureByName("Tube (Weld Callout)").Suppressed = true;
            DrawingDoc Drawing = Generate(Part);

            // Expected five sheets: the overview, Plate's callout, then one sheet for each of the
            // three cut list items in folder order.
            Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3", "Sheet4", "Sheet5" }, Drawing.Sheets.Select(Sheet => Sheet.Name));
            Assert.Same(Drawing.Sheets[0], Drawing.CurrentSheet);
            View Overview = Drawing.Sheets[0].Views.Single(View => View.OrientationName != null);
            WeldmentCutListAnnotation Table = Drawing.Tables.Single();
            // The overview is an isometric of the whole model (Bodies null) that carries the cut
            // list table, built from the BOM template preference.
            Assert.Equal(("*Isometric", null, Overview, Template("CutList.sldwldtbt")), (Overview.OrientationName, Overview.Bodies, Table.View, Table.TemplateName));
            Assert.Equal(Table.WeldmentCutListFeature.Feature.Name, Overview.LinkedTable);

            Sheet Callout = Drawing.Sheets[1];
            // The callout sheet uses the stored *Right view in place of a second standard view.
            // Its views show both named bodies and link to the same table.
            Assert.Equal(new[] { "*Front", "*Right", "*Isometric" }, Callout.Views.Skip(1).Select(View => View.OrientationName));
            Assert.All(Callout.Views.Skip(1), View => Assert.Equal(new[] { "Plate", "Tube" }, ((DispatchWrapper[])View.Bodies).Select(Wrapper => ((Body2)Wrapper.WrappedObject).Name)));
            Assert.All(Callout.Views.Skip(1), View => Assert.Equal(Overview.LinkedTable, View.LinkedTable));
            // Only D3, attached to both callout bodies, is kept in the callout's Front view. D1
            // touches only Plate.
            Assert.Equal(new[] { new[] { "D3@Sketch1" }, new string[0], new string[0] }, Callout.Views.Skip(1).Select(Kept));

            // Plate's own sheet keeps D1, which touches only Plate, and drops D3.
            Assert.Equal(new[] { "*Front", "*Left", "*Isometric" }, Drawing.Sheets[2].Views.Skip(1).Select(View => View.OrientationName));
            Assert.Equal(new[] { "D1@Sketch1" }, Kept(ViewOf(Drawing.Sheets[2], "*Front")));
            // The last two sheets each show one body, Tube then Bar. No feature touches either, so
            // they keep no dimensions.
            Assert.Equal(new[] { "Tube", "Bar" }, Drawing.Sheets.Skip(3).Select(Sheet => ((Body2)((DispatchWrapper[])Sheet.Views[1].Bodies)[0].WrappedObject).Name));
            Assert.Empty(Drawing.Sheets.Skip(3).SelectMany(Sheet => Sheet.Views).SelectMany(Kept));
        }

        [Fact]
        public void ScaleIsTheFirstTableScaleNotBelowTheRequestClampedAt100To1()
        {
            // Even 100:1 keeps the views of this pin far below 30% of the area.
            Sheet Sheet = Generate(Open(Body("Pin", 0.0001, 0.0001, 0.0001))).CurrentSheet;
            // The scale stops at 100:1 even though the pin would ask for more.
            Assert.Equal((100, 1), (Sheet.Scale1, Sheet.Scale2));
        }

        [Fact]
        public void FirstAngleProjectionSwapsThePlaces()
        {
            PartDoc Part = Open(Plate);
            AddFeature(Part, "Boss-Extrude1", Plate, Dimension(Part, "D1@Sketch1", "Front", Plate));
            DrawingDoc Third = Generate(Part);
            // Third angle puts Left a quarter of the area's width (0.39 / 4 = 0.0975) left of the
            // middle, at 0.1175, and the isometric at the top edge.
            Assert.Equal(XMid - (XMax - XMin) / 4, Centre(ViewOf(Third.CurrentSheet, "*Left"))[0], 6);
            Assert.Equal(YMax, Math.Round(ViewOf(Third.CurrentSheet, "*Isometric").GetOutline()[3], 6));
            // The add-in keeps this setting into the next Generate on the same part.
            AddIn.UseFirstAngleProjection = true;
            DrawingDoc First = Generate(Part);
            // First angle mirrors these: Left at 0.3125 and the isometric on the bottom edge.
            Assert.Equal(XMid + (XMax - XMin) / 4, Centre(ViewOf(First.CurrentSheet, "*Left"))[0], 6);
            Assert.Equal(YMin, Math.Round(ViewOf(First.CurrentSheet, "*Isometric").GetOutline()[1], 6));
        }

        [Fact]
        public void ASheetMetalBodyGetsItsFeaturesDimensionsElseTheFolders()
        {
            var Bracket = Body("Bracket", 0.1, 0.05, 0.002);
            PartDoc Part = Open(Bracket);
            // A flat pattern annotation view, using the Front rotation, for the flange's
            // dimension.
            Part.AnnotationViews.Add(new AnnotationView { Name = "Flat-Pattern", Rotation = Rotation("*Front"), FlatPatternView = true });
            Feature Folder = AddFeature(Part, "Sheet-Metal", Bracket, Dimension(Part, "T@Sheet-Metal", "Front"), Dimension(Part, "R@Sheet-Metal", "Top"));
            Feature SheetMetal = AddFeature(Part, "Sheet-Metal1", Bracket, Dimension(Part, "W@Sheet-Metal1", "Right"));
            // Neither the folder feature nor the sheet metal feature has faces on the body. Their
            // dimensions can only reach the body through the sheet metal folder, with Base-Flange1
            // as the child feature that touches it.
            Folder.Faces.Clear();
            SheetMetal.Faces.Clear();
            AddFeature(Part, "Base-Flange1", Bracket, Dimension(Part, "F@Base-Flange1", "Flat-Pattern")).Parents.Add(SheetMetal);
            Part.FeatureManager.SheetMetalFolder = new SheetMetalFolder { Feature = Folder, SheetMetals = { SheetMetal } };
            Sheet Sheet = Generate(Part).CurrentSheet;
            Assert.Equal(new[] { "*Right", "*Top", "*Front", "*Isometric" }, Sheet.Views.Skip(1).Select(View => View.OrientationName));
            // Expected kept: the sheet metal feature's W and the folder's radial R. T and the flat
            // pattern's F are dropped.
            Assert.Equal(new[] { "W@Sheet-Metal1", "R@Sheet-Metal" }, Sheet.Views.Skip(1).SelectMany(Kept));
        }

        [Fact]
        public void PlaceholdersAreReplacedOnlyByResolvedValues()
        {
            PartDoc Part = Open(Plate);
            // Description refers to Name, which resolves to "Base plate". Material refers to a
            // property that doesn't exist.
            Part.Features[0].SubFeatures[0].CustomPropertyManager.Properties["Description"] = "$PRP:\"Name\"";
            Part.Features[0].SubFeatures[0].CustomPropertyManager.Properties["Name"] = "Base plate";
            Part.Features[0].SubFeatures[0].CustomPropertyManager.Properties["Material"] = "$PRP:\"Missing\"";
            (AddIn.PartNumberProperty, AddIn.TitleProperty, AddIn.MaterialProperty) = ("Unknown", "Description", "Material");
            Assert.Equal(new[] { "$PRPSHEET:\"Part Number\"", "Base plate", "MATERIAL: $PRPSHEET:\"Material\"" }, Generate(Part).CurrentSheet.Views[0].Notes.Select(Note => Note.PropertyLinkedText));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AMissingDrawingTemplateIsToldAndTheToggleIsAsBefore(bool Toggle)
        {
            // Whatever this toggle held before, it must hold again after the failure.
            Host.Toggles[86] = Toggle;
            // The template doesn't exist, so the host's NewDocument gives null, no drawing is made
            // and the part stays active.
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swFileTemplateDrawing] = "/templates/Missing.drwdot";
            PartDoc Part = Open(Plate);
            Assert.Null(Generate(Part));
            Assert.Equal("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x11: DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x4: Failed to create new Drawing. Please check the template path.", LastMessage);
            Assert.Equal(Toggle, Host.Toggles[86]);
        }

        [Fact]
        public void AMissingCutListTemplateStopsAWeldment()
        {
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swBomTemplate] = "/templates/Missing.sldwldtbt";
            // With two bodies the part is a weldment. Without the table template, only the first
            // sheet is built before the add-in stops.
            Assert.Single(Generate(Open(Plate, Tube)).Sheets);
            Assert.StartsWith("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x11: DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x7: Failed to insert weldment table.", LastMessage);
        }

        [Fact]
        public void ATemplateWithoutAPlacementPropertyStopsTheDrawing()
        {
            string Path = System.IO.Path.GetTempFileName();
            // A copy of the shipped template with the DrawingYMax property renamed, so the
            // placement area can't be read and no model view is placed.
            File.WriteAllText(Path, File.ReadAllText(Template("Drawing.drwdot")).Replace("DrawingYMax", "Other"));
            Host.StringPreferences[(int)swUserPreferenceStringValue_e.swFileTemplateDrawing] = Path;
            Assert.Empty(Generate(Open(Plate)).Sheets[0].Views.Skip(1));
            Assert.Equal("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x11: DrawingGenerator.GeneratorPropertyPageHandler.GetBoundaries error code 0x4: Failed to resolve custom property.", LastMessage);
        }

        [Fact]
        public void APartWithoutAnnotationViewsOrADimensionWithoutOneIsWarned()
        {
            PartDoc Part = Open(Plate);
            // The part has no Isometric annotation view, so this dimension gets a null annotation
            // view and no drawing is built.
            AddFeature(Part, "Boss-Extrude1", Plate, Dimension(Part, "D1@Sketch1", "Isometric", Plate));
            Assert.Null(Generate(Part));
            Assert.StartsWith("Unable to get annotation view for dimension.", LastMessage);
            // With no annotation views at all, a different warning is expected.
            Part.AnnotationViews.Clear();
            Assert.Null(Generate(Part));
            Assert.StartsWith("Unable to get annotation views.", LastMessage);
        }

        [Fact]
        public void CancelBuildsNothing()
        {
            PartDoc Part = Open(Plate);
            // Cancel closes the page, builds nothing, keeps the part active and leaves no page
            // held by the add-in.
            Assert.True(OpenPage(Part).Close(false));
            Assert.Same(Part, Host.IActiveDoc2);
            Assert.Null(AddIn.GeneratorUI);
        }
    }
}
