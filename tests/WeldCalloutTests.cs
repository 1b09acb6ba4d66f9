/*
 * Tests the Set and Delete Weld Callout View commands on a part with three bodies. Set stores an
 * attribute on the clicked body holding a view name and a JSON array of body names. It creates a
 * named view for the orientation unless a standard or existing view matches. Set validates its
 * page on OK and restores the selection. Delete removes the attribute and only a view named as
 * that body's own callout view.
 */
using SolidWorks.Interop.sldworks;
using System.Linq;
using Xunit;

namespace DrawingGenerator.Tests
{
    public class WeldCalloutTests : Fixture
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a freshly opened
        /// part.
        /// </summary>
        private readonly PartDoc Part;

        public WeldCalloutTests()
        {
            Part = Open(Body("Plate", 0.2, 0.01, 0.1), Body("Tube", 0.04, 0.3, 0.04), Body("Bar", 0.3, 0.02, 0.02));
        }

        /// <summary>
        /// The callout attribute of Plate, the first body; null when none is stored.
        /// </summary>
        private SolidWorks.Interop.sldworks.Attribute Callout => AddIn.GetAttribute(Part.Bodies[0]);

        /// <summary>
        /// Names of the selected bodies in selection order.
        /// </summary>
        private string[] Selected => Part.SelectionManager.Selected.Cast<Body2>().Select(Body => Body.Name).ToArray();

        /// <summary>
        /// Runs Set Weld Callout View on Plate, then the user selects more bodies and turns the model.
        /// </summary>
        private PropertyManagerPage2 SetCallout(double[] Orientation, params string[] More)
        {
            Select(Part, "SOLIDBODY", "Plate");
            AddIn.SetWeldCalloutView();
            // The true argument appends to the selection, and Assert.All fails if any name cannot
            // be selected.
            Assert.All(More, Name => Part.Extension.SelectByID2(Name, "SOLIDBODY", 0, 0, 0, true, 0, null, 0));
            // The orientation is set while the page is open, so OK stores this orientation.
            Part.Orientation = Orientation;
            // Null when the command opened no page.
            return AddIn.CalloutUI;
        }

        [Fact]
        public void SetStoresTheSelectedBodiesAndANewViewOfTheCurrentOrientation()
        {
            PropertyManagerPage2 Page = SetCallout(Turned, "Tube");
            Assert.Equal("Weld Callout View Bodies", Page.Title);
            Assert.StartsWith("Select two or more bodies", Page.Message);
            // The Scope box holds Plate and Tube, so its count is 2.
            Assert.Equal(2, ((PropertyManagerPageSelectionbox)Page.Groups.Single(Group => Group.Caption == "Scope").Controls.Single()).ItemCount);
            Assert.True(Page.Close(true));
            Assert.Equal("Plate (Weld Callout)", Callout.GetName());
            // No existing view matched Turned, so a view named "<body> (Weld Callout View)" is
            // created.
            Assert.Equal("Plate (Weld Callout View)", Callout.GetParameter("ViewName").GetStringValue());
            Assert.Equal(Turned, Part.NamedViews["Plate (Weld Callout View)"]);
            // Bodies are stored as a JSON array in selection order, clicked body first.
            Assert.Equal("[\"Plate\",\"Tube\"]", Callout.GetParameter("Bodies").GetStringValue());
            // After OK, the selection returns to just the clicked body.
            Assert.Equal(new[] { "Plate" }, Selected);
            // OK added no message after the first one already in the list.
            Assert.Empty(Host.Messages.Skip(1));
        }

        [Fact]
        public void SetOnACalloutShowsItsBodiesAndViewThenReplacesThem()
        {
            SetCallout(Turned, "Tube").Close(true);
            PropertyManagerPage2 Page = SetCallout(Turned);
            // Reopening on an existing callout preselects its stored bodies.
            Assert.Equal(new[] { "Plate", "Tube" }, Selected);
            Part.Orientation = Rotation("*Top");
            Part.Extension.SelectByID2("Bar", "SOLIDBODY", 0, 0, 0, true, 0, null, 0);
            Assert.True(Page.Close(true));
            // Top matches a standard view, so "*Top" replaces the generated view name.
            Assert.Equal("*Top", Callout.GetParameter("ViewName").GetStringValue());
            Assert.Equal("[\"Plate\",\"Tube\",\"Bar\"]", Callout.GetParameter("Bodies").GetStringValue());
            // The previously generated named view is removed once it is no longer referenced.
            Assert.Empty(Part.NamedViews);
        }

        [Fact]
        public void SetOnASuppressedCalloutTellsTheUserAndOpensNoPage()
        {
            StoreCallout(Part, Part.Bodies[0], "*Front", "[\"Plate\",\"Tube\"]");
            Part.FeatureByName("Plate (Weld Callout)").Suppressed = true;
            // The suppressed feature stops the command before any page opens.
            Assert.Null(SetCallout(Turned));
            Assert.Equal("The associated weld callout feature is suppressed. Please unsuppress it before editing the weld callout view.", LastMessage);
        }

        [Fact]
        public void OkIsRefusedForFewerThanTwoBodiesAndWithoutTheClickedBody()
        {
            PropertyManagerPage2 Page = SetCallout(Turned);
            // Only Plate is selected, so the count check fails first.
            Assert.False(Page.Close(true));
            Assert.Equal("At least two bodies must be selected.", LastMessage);
            Select(Part, "SOLIDBODY", "Tube", "Bar");
            Assert.False(Page.Close(true));
            // Two bodies are now selected but Plate is missing, so the second rule fires. In both
            // cases the page stays open and nothing is stored.
            Assert.Equal("The initially selected body must be included in the weld callout view.", LastMessage);
            Assert.True(Page.Shown);
            Assert.Null(Callout);
        }

        [Fact]
        public void CancelChangesNothingAndGivesTheSelectionBack()
        {
            // Cancel also reports true from Close.
            Assert.True(SetCallout(Turned, "Tube").Close(false));
            Assert.Null(Callout);
            Assert.Empty(Part.NamedViews);
            Assert.Equal(new[] { "Plate" }, Selected);
            Assert.Null(AddIn.CalloutUI);
        }

        [Fact]
        public void DeleteRemovesTheCalloutAndOnlyAViewOfItsOwn()
        {
            // Plate's callout uses a view named after itself, while Tube's callout uses the
            // separately named view "Welds".
            Part.NamedViews["Plate (Weld Callout View)"] = Turned;
            Part.NamedViews["Welds"] = Turned;
            StoreCallout(Part, Part.Bodies[0], "Plate (Weld Callout View)", "[\"Plate\",\"Tube\"]");
            StoreCallout(Part, Part.Bodies[1], "Welds", "[\"Tube\",\"Bar\"]");
            foreach (string Body in new[] { "Plate", "Tube" })
            {
                Select(Part, "SOLIDBODY", Body);
                AddIn.DeleteWeldCalloutView();
            }
            Assert.All(Part.Bodies, Body => Assert.Null(AddIn.GetAttribute(Body)));
            Assert.Null(Part.FeatureByName("Plate (Weld Callout)"));
            // Only the view following the "<body> (Weld Callout View)" pattern is deleted, so
            // "Welds" survives even though Tube's callout referenced it.
            Assert.Equal(new[] { "Welds" }, Part.NamedViews.Keys);
            // Deleting the callouts raised no new message.
            Assert.Single(Host.Messages);
        }

        [Fact]
        public void DeletingTheCalloutFeatureFromTheTreeDeletesItsView()
        {
            Part.NamedViews["Plate (Weld Callout View)"] = Turned;
            StoreCallout(Part, Part.Bodies[0], "Plate (Weld Callout View)", "[\"Plate\",\"Tube\"]");
            // Deleting the attribute from the tree, rather than through the command, must also
            // remove its view.
            Select(Part, "ATTRIBUTE", "Plate (Weld Callout)");
            Assert.True(Part.Extension.DeleteSelection2(0));
            Assert.Null(Callout);
            Assert.Empty(Part.NamedViews);
        }

        [Fact]
        public void CurrentViewNameIsAStandardViewANamedViewOrCurrent()
        {
            Part.Orientation = Rotation("*Isometric");
            Assert.Equal("*Isometric", AddIn.GetCurrentViewName(Part));
            // Off-diagonal entries of 1e-12 fall below the rounding threshold, so the matrix
            // counts as the identity, which is Front.
            Part.Orientation = new double[] { 1, 1e-12, 0, -1e-12, 1, 0, 0, 0, 1 };
            Assert.Equal("*Front", AddIn.GetCurrentViewName(Part));
            Part.NamedViews["Welds"] = Turned;
            Part.Orientation = Turned;
            Assert.Equal("Welds", AddIn.GetCurrentViewName(Part));
            // This rotation about z matches no standard or named view.
            Part.Orientation = new double[] { 0.6, 0.8, 0, -0.8, 0.6, 0, 0, 0, 1 };
            Assert.Equal("*Current", AddIn.GetCurrentViewName(Part));
            // Asking for the current view name creates no named view.
            Assert.Equal(new[] { "Welds" }, Part.NamedViews.Keys);
        }

        [Fact]
        public void RoundToZeroZeroesValuesUpToTheThresholdInclusive()
        {
            // The threshold is 1e-10 in magnitude: ±1e-10 and 3e-11 become 0, while 2e-10 is kept.
            Assert.Equal(new[] { 0, 0, 2e-10, 0 }, AddIn.RoundToZero(new[] { 1e-10, -1e-10, 2e-10, 3e-11 }));
        }

        [Fact]
        public void GetAttributeSkipsAnAttributeWhoseEntityIsInvalid()
        {
            StoreCallout(Part, Part.Bodies[0], "*Front", "[]").Invalid = true;
            // A second, valid instance on the same body must be returned in place of the first,
            // invalid one.
            var Valid = AddIn.Definition.CreateInstance5(Part, Part.Bodies[0], "Second", 0, 1);
            Assert.Same(Valid, Callout);
        }
    }
}
