using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System.Text.Json;
using DraftingExtensions;
using Attribute = SolidWorks.Interop.sldworks.Attribute;

namespace DrawingGenerator
{
    /// <summary>
    /// Receives the page's callbacks through IPropertyManagerPage2Handler9; only the close, button,
    /// checkbox and textbox callbacks do any work, and the rest are empty or return fixed values.
    /// </summary>
    public class GeneratorPropertyPageHandler : IPropertyManagerPage2Handler9
    {

        /// <summary>
        /// Usable area of the sheet, read from the drawing's DrawingXMin, DrawingYMin, DrawingXMax
        /// and DrawingYMax custom properties by GetBoundaries. Every placement and the scale fit in
        /// SetScale are measured against this rectangle, so it must be read before any view is laid
        /// out.
        /// </summary>
        private double _DrawingXMin;
        private double _DrawingYMin;
        private double _DrawingXMax;
        private double _DrawingYMax;
        /// <summary>
        /// Ratio of the template sheet's two scale values, set in AfterClose before the first
        /// SetScale call. Every sheet is created at this scale, so SetScale multiplies its fit
        /// ratio by it to get the scale at which the largest view fills the wanted share of the
        /// area.
        /// </summary>
        private double _DefaultSheetScale;

        /// <summary>
        /// Shared settings and application object: the callbacks below write the user's choices
        /// into it, and AfterClose reads them along with the rotation matrices, attribute lookup
        /// and messaging it offers.
        /// </summary>
        public Application AddIn;
        /// <summary>
        /// Path of the part the page was opened for. AfterClose refuses to run unless the active
        /// document has this path, and every drawing view is created from this file.
        /// </summary>
        public string ModelPath;
        /// <summary>
        /// Reason passed to OnClose; AfterClose builds nothing unless it equals the Apply or OK
        /// reason.
        /// </summary>
        public int CloseReason;

        //******************************************************************************
        //Private Constants
        //******************************************************************************

        private static string[] StandardViews = new string[]
        {
            "*Front",
            "*Back",
            "*Left",
            "*Right",
            "*Top",
            "*Bottom",
        };

        /// <summary>
        /// Standard scales in ascending order, each row holding the ratio followed by the numerator
        /// and denominator passed to Sheet.SetScale, so { 0.4, 2, 5 } is 2:5. GetClosestScaleIndex
        /// scans from the top and depends on that ascending order.
        /// </summary>
        private static double[,] Scales = new double[,]
        {
                { 0.01, 1, 100 },
                { 0.011111111111111112, 1, 90 },
                { 0.0125, 1, 80 },
                { 0.014285714285714285, 1, 70 },
                { 0.016666666666666666, 1, 60 },
                { 0.02 ,1, 50 },
                { 0.025 ,1, 40 },
                { 0.03333333333333333, 1, 30 },
                { 0.05, 1, 20 },
                { 0.05555555555555555, 1, 18 },
                { 0.0625 ,1, 16 },
                { 0.07142857142857142, 1, 14 },
                { 0.08333333333333333, 1, 12 },
                { 0.1, 1, 10 },
                { 0.1111111111111111, 1, 9 },
                { 0.125 , 1, 8 },
                { 0.14285714285714285, 1, 7 },
                { 0.16666666666666666, 1, 6 },
                { 0.2 , 1, 5 },
                { 0.25 , 1, 4 },
                { 0.3333333333333333, 1, 3 },
                { 0.4 , 2, 5 },
                { 0.5 , 1, 2 },
                { 0.6 , 3, 5 },
                { 0.6666666666666666, 2, 3 },
                { 0.75, 3, 4 },
                { 0.8 , 4, 5 },
                { 1, 1, 1 },
                { 1.3333333333333333, 4, 3 },
                { 1.5 , 3, 2 },
                { 2 , 2, 1 },
                { 2.5 , 5, 2 },
                { 3 , 3, 1 },
                { 4 , 4, 1 },
                { 5 , 5, 1 },
                { 6 , 6, 1 },
                { 7 , 7, 1 },
                { 8 , 8, 1 },
                { 9 , 9, 1 },
                { 10, 10, 1 },
                { 12, 12, 1 },
                { 14, 14, 1 },
                { 16, 16, 1 },
                { 18, 18, 1 },
                { 20, 20, 1 },
                { 30, 30, 1 },
                { 40, 40, 1 },
                { 50, 50, 1 },
                { 60, 60, 1 },
                { 70, 70, 1 },
                { 80, 80, 1 },
                { 90, 90, 1 },
                { 100, 100, 1 }
        };

        //******************************************************************************
        //Private Methods
        //******************************************************************************

        /// <summary>
        /// Gets the name of the standard view that matches the rotation matrix.
        /// </summary>
        /// <param name="Rotation">The rotation matrix values.</param>
        /// <returns>The standard view name or null.</returns>
        private string GetStandardViewFromRotation(double[] Rotation)
        {
            //Check if view matches one of the standard views.
            foreach (KeyValuePair<string, double[]> Match in AddIn.Matrices)
            {
                //Ignore all view names except for the standard.
                int i = 0;
                // Linear search of StandardViews; i ends at StandardViews.Length when the matrix
                // name is not one of the six standard orientations, so isometric or named matrices
                // are never returned.
                for (; i < StandardViews.Length; i++)
                {
                    if (Match.Key == StandardViews[i])
                    {
                        break;
                    }
                }
                if (i != StandardViews.Length)
                {
                    //Check rotation.
                    int j = 0;
                    // Compares entry by entry with exact equality, so Rotation must be rounded the
                    // same way as the stored matrices, which is why AfterClose passes it through
                    // AddIn.RoundToZero first. Rotation needs at least as many entries as the
                    // stored matrix.
                    for (; j < Match.Value.Length; j++)
                    {
                        if (Rotation[j] != Match.Value[j])
                        {
                            break;
                        }
                    }
                    // j reaches the end only when every entry matched; the first standard view
                    // found in dictionary enumeration order wins.
                    if (j == Match.Value.Length)
                    {
                        //Return standard view name.
                        return Match.Key;
                    }
                }
            }
            // No standard view has this rotation; AfterClose then leaves the annotation view out
            // of AnnotationViews, so its dimensions are skipped.
            return null;
        }

        /// <summary>
        /// Gets the name of the other body the dimension is connected to.
        /// </summary>
        private string GetConnectedBodyName(DisplayDimension DisplayDimensionReference, string BodyName)
        {
            //Get attached entities.
            Annotation Annotation = (Annotation)DisplayDimensionReference.GetAnnotation();
            // Attached entities and their types are parallel arrays indexed by i. A null array
            // means the dimension is attached to nothing, which callers read as a dimension on one
            // body.
            object[] Entities = (object[])Annotation.GetAttachedEntities3();
            if (Entities == null)
            {
                return null;
            }
            int[] Types = (int[])Annotation.GetAttachedEntityTypes();

            //Loop over entities.
            for (int i = 0; i < Entities.Length; i++)
            {
                // Null slots are skipped without reading their type entry.
                if (Entities[i] != null)
                {
                    //Check if entity is face.
                    if (Types[i] == (int)swSelectType_e.swSelFACES)
                    {
                        // A face or edge gives its body directly, and the first entity on a body
                        // other than BodyName decides the result: an edge of BodyName plus a face
                        // of a second body returns the second body's name.
                        Face2 Face = (Face2)Entities[i];
                        Body2 Body = (Body2)Face.GetBody();
                        if (Body.Name != BodyName)
                        {
                            return Body.Name;
                        }
                        // The entity lies on BodyName itself, so the next attached entity is
                        // checked.
                        continue;
                    }

                    //Check if entity is edge.
                    if (Types[i] == (int)swSelectType_e.swSelEDGES)
                    {
                        Edge Edge = (Edge)Entities[i];
                        Body2 Body = (Body2)Edge.GetBody();
                        if (Body.Name != BodyName)
                        {
                            return Body.Name;
                        }
                        continue;
                    }

                    //Check if entity is vertex.
                    if (Types[i] == (int)swSelectType_e.swSelVERTICES)
                    {
                        // A vertex is checked through each face that meets at it; any adjacent
                        // face on another body is enough to return that body's name.
                        Vertex Vertex = (Vertex)Entities[i];
                        object[] Faces = (object[])Vertex.GetAdjacentFaces();
                        if (Faces != null)
                        {
                            foreach (Face2 Face in Faces)
                            {
                                Body2 Body = (Body2)Face.GetBody();
                                if (Body.Name != BodyName)
                                {
                                    return Body.Name;
                                }
                            }
                        }
                        continue;
                    }
                }

            }
            // Every attached face, edge or vertex lay on BodyName, or the entities were of other
            // types; AfterClose then files the dimension under that body alone.
            return null;
        }

        /// <summary>
        /// Gets the dimensions of the sheet metal body.
        /// </summary>
        /// <returns>The width and length dimensions.</returns>
        private string[] GetSheetMetalDimensions(Feature FeatureReference, Dictionary<string, string> AnnotationViews, Dictionary<string, string> DimensionViews)
        {

            //Declarations.
            var Output = new string[2];

            //Iterate over dimensions.
            DisplayDimension DimensionReference = (DisplayDimension)FeatureReference.GetFirstDisplayDimension();
            // Walks the feature's display dimensions in order and fills at most two slots, index 0
            // for the last non-radial dimension and index 1 for the last radial one, taking only
            // dimensions on views that AnnotationViews maps.
            while (DimensionReference != null)
            {

                //Skip dimenions not marked for drawing.
                if (!DimensionReference.MarkedForDrawing)
                {
                    // Each skip path must fetch the next dimension before continue, or the loop
                    // would revisit the same dimension forever.
                    DimensionReference = (DisplayDimension)FeatureReference.GetNextDisplayDimension(DimensionReference);
                    continue;
                }

                //Get annotation view.
                AnnotationView AnnotationView = ((Annotation)DimensionReference.GetAnnotation()).AnnotationView;
                // Unlike the main body loop in AfterClose, a missing annotation view here throws,
                // and the catch in AfterClose turns that into an error message.
                if (AnnotationView == null)
                {
                    throw new ApplicationDefinedException("Unable to get annotation view for dimension. Please ensure that the \"Show Feature Dimensions\" option is enabled for the \"Annotations\" view folder.");
                }
                // The annotation view's feature name is the key AnnotationViews was filled with.
                string FeatureName = ((Feature)AnnotationView).Name;

                //Skip if annotation view is flat pattern.
                if (!AnnotationViews.ContainsKey(FeatureName))
                {
                    // Views not mapped to a standard orientation, such as flat pattern or
                    // unassigned views, give no sheet metal dimension.
                    DimensionReference = (DisplayDimension)FeatureReference.GetNextDisplayDimension(DimensionReference);
                    continue;
                }

                //Get dimension name.
                string DimensionName = DimensionReference.GetDimension2(0).FullName;

                //Store dimension.
                if (DimensionReference.Type2 == (int)swDimensionType_e.swRadialDimension)
                {
                    // Radial dimensions go to slot 1 and all others to slot 0; a later dimension
                    // of the same kind overwrites an earlier one.
                    Output[1] = DimensionName;
                }
                else
                {
                    Output[0] = DimensionName;
                }

                //Store view.
                if (!DimensionViews.ContainsKey(DimensionName))
                {
                    // The first orientation recorded for a dimension name is kept; AfterClose
                    // later looks it up when a sheet metal feature uses this dimension.
                    DimensionViews.Add(DimensionName, AnnotationViews[FeatureName]);
                }

                //Go to next dimension.
                DimensionReference = (DisplayDimension)FeatureReference.GetNextDisplayDimension(DimensionReference);
            }
            // Slots with no matching dimension stay null; for a sheet metal feature AfterClose
            // treats those as gaps to fill from the folder's values.
            return Output;
        }

        /// <summary>
        /// Gets the scale index closest to the value needed.
        /// </summary>
        /// <param name="Scale">The scale value.</param>
        /// <returns>The index.</returns>
        private int GetClosestScaleIndex(double Scale)
        {
            // Returns the first row whose ratio is at least Scale, so the result rounds up rather
            // than to the nearest: 0.45 lies between 0.4 and 0.5 and gives the 1:2 row.
            int i = 0;
            for (; i < Scales.GetLength(0); i++)
            {
                if (Scale <= Scales[i, 0])
                {
                    return i;
                }
            }
            // A Scale above 100 falls through and returns the row count, one past the last row,
            // which SetScale clamps.
            return i;
        }

        /// <summary>
        /// Replaces custom property syntax with new properties.
        /// </summary>
        /// <param name="ViewReference">The custom property owner.</param>
        /// <param name="NewProperties">The properties to replace with.</param>
        private void ReplaceOccurrences(View ViewReference, string[] NewProperties)
        {

            //Get notes.
            object[] Notes = (object[])ViewReference.GetNotes();
            // A view without notes has nothing to replace.
            if (Notes == null)
            {
                return;
            }

            //Replace instances of custom property by index.
            if (!string.IsNullOrEmpty(NewProperties[0]))
            {
                // Each block swaps one $PRPSHEET token for its resolved value in every note; a
                // null or empty value leaves the token in the note unchanged.
                for (int i = 0; i < Notes.Length; i++)
                {
                    Note NoteReference = (Note)Notes[i];
                    // NewProperties must have at least 3 entries: [0] part number, [1] title, [2]
                    // material. This matches the Properties arrays built per cut list in
                    // AfterClose.
                    NoteReference.PropertyLinkedText = NoteReference.PropertyLinkedText.Replace("$PRPSHEET:\"Part Number\"", NewProperties[0]);
                }
            }
            // Title token, replaced the same way from slot 1.
            if (!string.IsNullOrEmpty(NewProperties[1]))
            {
                for (int i = 0; i < Notes.Length; i++)
                {
                    Note NoteReference = (Note)Notes[i];
                    NoteReference.PropertyLinkedText = NoteReference.PropertyLinkedText.Replace("$PRPSHEET:\"Title\"", NewProperties[1]);
                }
            }
            // Material token, replaced the same way from slot 2.
            if (!string.IsNullOrEmpty(NewProperties[2]))
            {
                for (int i = 0; i < Notes.Length; i++)
                {
                    Note NoteReference = (Note)Notes[i];
                    NoteReference.PropertyLinkedText = NoteReference.PropertyLinkedText.Replace("$PRPSHEET:\"Material\"", NewProperties[2]);
                }
            }
        }

        /// <summary>
        /// Adds the drawing view and dimension names
        /// </summary>
        /// <param name="BodyName">The body name.</param>
        /// <param name="AnnotationViewOrientation">The drawing view name.</param>
        /// <param name="DimensionName">The dimension name.</param>
        /// <param name="ViewOrientations">The drawing view names.</param>
        /// <param name="Dimensions">The dimension names.</param>
        /// <param name="Views">The view name of each dimension.</param>
        private void AddNames(string BodyName, string AnnotationViewOrientation, string DimensionName, Dictionary<string, List<string>> ViewOrientations, Dictionary<string, List<string>> Dimensions, Dictionary<string, string> Views)
        {

            //Add view name.
            if (!ViewOrientations.ContainsKey(BodyName))
            {
                // A body seen for the first time gets a new list starting with this orientation.
                ViewOrientations.Add(BodyName, new List<string>() { AnnotationViewOrientation });
            }
            else
            {
                // Orientations stay unique per body, because AfterClose creates one drawing view
                // per entry.
                if (!ViewOrientations[BodyName].Contains(AnnotationViewOrientation))
                {
                    ViewOrientations[BodyName].Add(AnnotationViewOrientation);
                }
            }

            //Add dimension name.
            if (!Dimensions.ContainsKey(BodyName))
            {
                // First dimension recorded for this body.
                Dimensions.Add(BodyName, new List<string>() { DimensionName });
            }
            else
            {
                // Dimension names are appended without a duplicate check; InsertDimensions only
                // tests membership, so repeats change nothing there.
                Dimensions[BodyName].Add(DimensionName);
            }

            //Store view name.
            if (!Views.ContainsKey(DimensionName))
            {
                // Only the first orientation recorded for a dimension name is kept, so a later
                // call with a different orientation does not move that dimension to another view.
                Views.Add(DimensionName, AnnotationViewOrientation);
            }

        }

        /// <summary>
        /// Sets the drawing sheet scale.
        /// </summary>
        private void SetScale(DrawingDoc Drawing, List<View> Views)
        {
            // Starts below any real ratio so the first view sets Max; with an empty list Max stays
            // negative infinity, 0.3 / Max is negative zero and the smallest scale, 1:100, is
            // chosen.
            double Max = double.NegativeInfinity;
            for (int i = 0; i < Views.Count; i++)
            {
                // Outline is read as { x min, y min, x max, y max } on the sheet, so index 2 minus
                // 0 is the width and 3 minus 1 the height.
                double[] Outline = (double[])Views[i].GetOutline();
                double Width = Outline[2] - Outline[0];
                double Height = Outline[3] - Outline[1];
                double DrawingWidth = _DrawingXMax - _DrawingXMin;
                double DrawingHeight = _DrawingYMax - _DrawingYMin;
                // Fraction of the usable area the view takes along each axis; the larger one
                // limits how far the view can grow.
                double WidthScale = Width / DrawingWidth;
                double HeightScale = Height / DrawingHeight;
                double Scale = WidthScale >= HeightScale ? WidthScale : HeightScale;
                if (Scale > Max)
                {
                    Max = Scale;
                }
            }
            // The target scale makes the largest view fill 0.3 of the area along its tighter axis.
            // With Max 0.6 at a default scale of 1, 0.3 / 0.6 * 1 = 0.5 picks the 1:2 row; Max 0.1
            // gives 3 and the 3:1 row.
            int Index = GetClosestScaleIndex((0.3 / Max) * _DefaultSheetScale);
            // A past-the-end index from GetClosestScaleIndex is pulled back to the last row,
            // 100:1.
            if (Index == Scales.GetLength(0))
            {
                Index--;
            }
            // Applies the chosen row's numerator and denominator to the current sheet, so the
            // caller must have activated the sheet whose views were measured.
            if (!((Sheet)Drawing.GetCurrentSheet()).SetScale(Scales[Index, 1], Scales[Index, 2], false, false))
            {
                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.SetScale error code 0x1: Failed to set sheet scale.");
            }
        }

        /// <summary>
        /// Aligns the angled view according to the centered view.
        /// </summary>
        private void SetAngled(View Centered, View Angled)
        {
            // Failures here are shown and swallowed, so AfterClose carries on with the next sheet
            // even if the angled view stays where it was.
            try
            {
                //Calculate angled center point difference.
                double[] Outline = (double[])Centered.GetOutline();
                // Center of the reference view's outline.
                double XCenteredDifference = (Outline[2] + Outline[0]) / 2;
                double YCenteredDifference = (Outline[3] + Outline[1]) / 2;
                Outline = (double[])Angled.GetOutline();
                double YDifference;
                // Target Y for the angled view's center: with first angle projection its bottom
                // edge touches _DrawingYMin, otherwise its top edge touches _DrawingYMax.
                if (AddIn.UseFirstAngleProjection)
                {
                    YDifference = _DrawingYMin + (Outline[3] - Outline[1]) / 2;
                }
                else
                {
                    YDifference = _DrawingYMax - (Outline[3] - Outline[1]) / 2;
                }
                // Target X puts the angled center on a 45 degree line through the reference
                // center, offset equally in X and Y. With a reference center of (0.20, 0.15) and a
                // target Y of 0.25, X = 0.25 - 0.15 + 0.20 = 0.30.
                double XDifference = YDifference - YCenteredDifference + XCenteredDifference;

                //Set angled view position.
                double[] Point = (double[])Angled.Position;
                // Position and outline center need not coincide, so the view is shifted by the gap
                // between the target center and its current outline center rather than set to the
                // target directly.
                double[] NewPoint = new double[2] {
                Point[0] + XDifference - (Outline[2] + Outline[0]) / 2,
                Point[1] + YDifference - (Outline[3] + Outline[1]) / 2
            };
                Angled.Position = NewPoint;
            }
            catch (Exception Ex)
            {
                Utility.DisplayMessage(AddIn.App, Ex, "DrawingGenerator.GeneratorPropertyPageHandler.SetAngled error code 0x1");
            }
        }

        /// <summary>
        /// Centers the drawing view in the cell.
        /// </summary>
        /// <param name="ViewReference">The drawing view to center.</param>
        /// <param name="XMin">The minimum X placement.</param>
        /// <param name="YMin">The minimum Y placement.</param>
        /// <param name="XMax">The maximum X placement.</param>
        /// <param name="YMax">The maximum Y placement.</param>
        private void Center(View ViewReference, double XMin, double YMin, double XMax, double YMax)
        {
            //Get position.
            double[] Position = (double[])ViewReference.Position;
            // Moves Position by the distance from the outline center to the cell center: with an
            // outline center at 0.10, a cell from 0 to 0.40 and Position 0.12, the new X is 0.12 +
            // 0.20 - 0.10 = 0.22.
            double[] Outline = (double[])ViewReference.GetOutline();

            //Set position.
            double[] Point = new double[] {
                 Position[0] + ((XMin + XMax) / 2) - ((Outline[2] + Outline[0]) / 2),
                Position[1] + ((YMin + YMax) / 2) - ((Outline[3] + Outline[1]) / 2) };
            ViewReference.Position = Point;
        }

        /// <summary>
        /// Gets the drawing view boundaries.
        /// </summary>
        /// <param name="Extension">The model extension to retrieve from.</param>
        private void GetBoundaries(ModelDocExtension Extension)
        {
            //Get custom properties.
            CustomPropertyManager PropertyManager = Extension.CustomPropertyManager[string.Empty];
            string ValueOut;
            string ResolvedValueOut;
            bool WasResolved;
            bool LinkWasResolved;
            // Each bound comes from the document-level property set, named by the empty
            // configuration string; anything other than a resolved value throws, with codes 0x1 to
            // 0x4 telling which bound failed.
            if (PropertyManager.Get6("DrawingXMin", false, out ValueOut, out ResolvedValueOut, out WasResolved, out LinkWasResolved) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
            {
                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.GetBoundaries error code 0x1: Failed to resolve custom property.");
            }
            _DrawingXMin = Convert.ToDouble(ResolvedValueOut);
            if (PropertyManager.Get6("DrawingYMin", false, out ValueOut, out ResolvedValueOut, out WasResolved, out LinkWasResolved) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
            {
                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.GetBoundaries error code 0x2: Failed to resolve custom property.");
            }
            _DrawingYMin = Convert.ToDouble(ResolvedValueOut);
            if (PropertyManager.Get6("DrawingXMax", false, out ValueOut, out ResolvedValueOut, out WasResolved, out LinkWasResolved) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
            {
                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.GetBoundaries error code 0x3: Failed to resolve custom property.");
            }
            _DrawingXMax = Convert.ToDouble(ResolvedValueOut);
            if (PropertyManager.Get6("DrawingYMax", false, out ValueOut, out ResolvedValueOut, out WasResolved, out LinkWasResolved) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
            {
                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.GetBoundaries error code 0x4: Failed to resolve custom property.");
            }
            _DrawingYMax = Convert.ToDouble(ResolvedValueOut);
        }

        /// <summary>
        /// Lays out one sheet: removes unwanted inserted dimensions, then centers each view in a
        /// cell chosen by its orientation name. AfterClose calls SetScale first, so the outlines
        /// used for centering are those at the final scale.
        /// </summary>
        private void FormatViews(ModelDoc2 Document, Dictionary<string, string> DimensionViews, List<View> Views, List<string> ViewOrientations, List<string> DimensionNames)
        {

            //Insert dimensions.
            if (DimensionNames != null)
            {
                DrawingDoc DrawingDocument = (DrawingDoc)Document;
                ModelDocExtension Extension = Document.Extension;
                // Clearing first means the later delete removes only the dimensions
                // InsertDimensions selected.
                Document.ClearSelection2(true);
                InsertDimensions(Document, DrawingDocument, DimensionViews, DimensionNames);
                // Deletes whatever InsertDimensions appended to the selection; with nothing
                // selected the delete is skipped.
                if (((SelectionMgr)Document.SelectionManager).GetSelectedObjectCount2(-1) > 0)
                {
                    Extension.DeleteSelection2(0);
                }
            }

            //Calculate insertion points.
            double DrawingWidth = _DrawingXMax - _DrawingXMin;
            double XMid = (_DrawingXMax + _DrawingXMin) / 2;
            double YMid = (_DrawingYMax + _DrawingYMin) / 2;
            double InsertWidth = DrawingWidth;

            //Determine if back view is inserted.
            if (ViewOrientations.Contains("*Back"))
            {
                InsertWidth /= 6;
            }
            else
            {
                InsertWidth /= 4;
            }

            //Determine projection.
            if (AddIn.UseFirstAngleProjection)
            {
                //Format drawing views.
                foreach (View ViewReference in Views)
                {
                    switch (ViewReference.GetOrientationName())
                    {
                        case "*Left":
                            Center(ViewReference, XMid, _DrawingYMin, XMid + InsertWidth * 2, _DrawingYMax);
                            break;
                        case "*Right":
                            Center(ViewReference, XMid - InsertWidth * 2, _DrawingYMin, XMid, _DrawingYMax);
                            break;
                        case "*Top":
                            Center(ViewReference, _DrawingXMin, _DrawingYMin, _DrawingXMax, YMid);
                            break;
                        case "*Bottom":
                            Center(ViewReference, _DrawingXMin, YMid, _DrawingXMax, _DrawingYMax);
                            break;
                        // Front is centered on the whole area, and the other cells are arranged
                        // around that center.
                        case "*Front":
                            Center(ViewReference, _DrawingXMin, _DrawingYMin, _DrawingXMax, _DrawingYMax);
                            break;
                        case "*Back":
                            // Back takes a cell two InsertWidths wide at the right edge.
                            Center(ViewReference, _DrawingXMax - InsertWidth * 2, _DrawingYMin, _DrawingXMax, _DrawingYMax);
                            break;
                        // Isometric is left where it is; AfterClose places it afterwards with
                        // SetAngled.
                        case "*Isometric":
                            break;
                        default:
                            // Any other orientation name, such as a named callout view, goes to
                            // the upper left quadrant.
                            Center(ViewReference, _DrawingXMin, YMid, XMid, _DrawingYMax);
                            break;
                    }
                }
            }
            else
            {
                //Format drawing views.
                foreach (View ViewReference in Views)
                {
                    switch (ViewReference.GetOrientationName())
                    {
                        // Third angle: left view in the cell left of center, right view right of
                        // it, top in the upper half and bottom in the lower half.
                        case "*Left":
                            Center(ViewReference, XMid - InsertWidth * 2, _DrawingYMin, XMid, _DrawingYMax);
                            break;
                        case "*Right":
                            Center(ViewReference, XMid, _DrawingYMin, XMid + InsertWidth * 2, _DrawingYMax);
                            break;
                        case "*Top":
                            Center(ViewReference, _DrawingXMin, YMid, _DrawingXMax, _DrawingYMax);
                            break;
                        case "*Bottom":
                            Center(ViewReference, _DrawingXMin, _DrawingYMin, _DrawingXMax, YMid);
                            break;
                        case "*Front":
                            Center(ViewReference, _DrawingXMin, _DrawingYMin, _DrawingXMax, _DrawingYMax);
                            break;
                        case "*Back":
                            // Back spans from the left edge to one InsertWidth left of center.
                            Center(ViewReference, _DrawingXMin, _DrawingYMin, XMid - InsertWidth, _DrawingYMax);
                            break;
                        case "*Isometric":
                            break;
                        default:
                            // Any other orientation name goes to the upper left quadrant, as in
                            // first angle.
                            Center(ViewReference, _DrawingXMin, YMid, XMid, _DrawingYMax);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the model's dimensions marked for drawing, then walks every view of the current
        /// sheet and selects each dimension that should not stay, for FormatViews to delete. A
        /// dimension stays only if its name is in DimensionNames and DimensionViews maps it to this
        /// view's orientation.
        /// </summary>
        private void InsertDimensions(ModelDoc2 Document, DrawingDoc Drawing, Dictionary<string, string> DimensionViews, List<string> DimensionNames)
        {

            //Insert model items.
            Drawing.InsertModelAnnotations3((int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel, (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing, true, false, true, false);

            //Iterate over views.
            View ViewReference = (View)Drawing.GetFirstView();
            while (ViewReference != null)
            {

                //Get view dimensions.
                int Count = ViewReference.GetDisplayDimensionCount();
                // Views with no dimensions are skipped before the array is read.
                if (Count == 0)
                {
                    ViewReference = (View)ViewReference.GetNextView();
                    continue;
                }
                object[] DisplayDimensions = (object[])ViewReference.GetDisplayDimensions();
                // A positive count with no array is treated as an error.
                if (DisplayDimensions == null)
                {
                    throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.InsertDimensions error code 0x1: Unable to get dimensions in view.");
                }

                //Delete uneeded stored dimensions.
                for (int i = 0; i < Count; i++)
                {
                    DisplayDimension DisplayDimensionReference = (DisplayDimension)DisplayDimensions[i];
                    Dimension DimensionReference = DisplayDimensionReference.GetDimension2(0);
                    // The && short-circuits, so DimensionViews is only indexed for names in
                    // DimensionNames; AddNames records every such name in the matching view map,
                    // so the lookup finds it.
                    bool DimensionNameFound = DimensionNames.Contains(DimensionReference.FullName);
                    if (DimensionNameFound && (DimensionViews[DimensionReference.FullName] == ViewReference.GetOrientationName()))
                    {
                        continue;
                    }
                    ((Annotation)DisplayDimensionReference.GetAnnotation()).Select3(true, null);
                }

                //Get next view.
                ViewReference = (View)ViewReference.GetNextView();
            }
        }

        /// <summary>
        /// Creates the drawing.
        /// </summary>
        public void AfterClose()
        {

            //Declarations.
            const int TabClosed = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Apply;
            // Apply and OK are the only close reasons that build a drawing.
            const int OKClosed = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // User preference toggle 86 is switched off while the drawing is built if it was on,
            // and ToggleState records that so both the success path and the catch switch it back
            // on.
            const int ViewPreferenceToggle = 86;
            bool ToggleState = false;

            //Catch any errors.
            try
            {

                //If the Tab or OK ends then continue, otherwise just reset the page reference.
                if (CloseReason != TabClosed && CloseReason != OKClosed)
                {
                    // Any other close reason only drops the page reference held in AddIn and
                    // builds nothing.
                    AddIn.GeneratorUI = null;
                    return;
                }

                //Resolve document.
                ModelDoc2 Document = AddIn.App.IActiveDoc2;
                // The active document must still be the part the page was opened for; otherwise
                // the mismatch is reported through the catch below.
                if (Document.GetPathName() != ModelPath)
                {
                    throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x1: Active document mismatch.");
                }

                //Get the selected configuration.
                Feature Configuration = (Feature)((SelectionMgr)Document.SelectionManager).GetSelectedObject6(1, -1);

                //Declarations.
                var AnnotationViews = new Dictionary<string, string>();
                // Per body, the orientations to draw and the dimension names to keep. The
                // Additional maps hold the same for dimensions that reach another body and are
                // used only on callout sheets.
                var ViewOrientationNames = new Dictionary<string, List<string>>();
                var DimensionNames = new Dictionary<string, List<string>>();
                var AdditionalViewOrientationNames = new Dictionary<string, List<string>>();
                var AdditionalDimensionNames = new Dictionary<string, List<string>>();
                // Dimension full name to the orientation it belongs to, one map for each of the
                // two sets, filled by AddNames and GetSheetMetalDimensions.
                var DimensionViews = new Dictionary<string, string>();
                var AdditionalDimensionViews = new Dictionary<string, string>();
                // Sheet metal feature name to its { non-radial, radial } dimension names, with
                // null for a missing slot.
                var SheetMetalFeatureDimensions = new Dictionary<string, string[]>();
                object[] AnnotationViewArray = (object[])Document.Extension.AnnotationViews;
                // Folder-level sheet metal dimensions, the fallback for features lacking one; null
                // when the part has no sheet metal folder.
                string[] SheetMetalDimensions = null;
                // Without annotation views there is nothing to map, so the user is warned and
                // nothing is built.
                if (AnnotationViewArray == null)
                {
                    AddIn.App.SendMsgToUser2("Unable to get annotation views. Please ensure that the \"Annotations\" view folder contains annotation views.", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                    return;
                }

                // ----------------------------
                // Get dimensions from drawing.
                // ----------------------------

                //Get rotation matrices.
                AddIn.GetRotationMatrices(Document);

                //Iterate over model annotations views.
                foreach (AnnotationView AnnotationViewReference in AnnotationViewArray)
                {
                    //Check if view is real view.
                    if (!AnnotationViewReference.UnassignedView
                        && !AnnotationViewReference.FlatPatternView)
                    {
                        //Get view name.
                        string ViewName = GetStandardViewFromRotation(AddIn.RoundToZero((double[])AnnotationViewReference.GetViewRotation()));
                        // Only annotation views whose rounded rotation matches a standard
                        // orientation are kept, keyed by the view's feature name.
                        // AddIn.GetRotationMatrices runs before this loop searches AddIn.Matrices.
                        if (!string.IsNullOrEmpty(ViewName))
                        {
                            AnnotationViews.Add(((Feature)AnnotationViewReference).Name, ViewName);
                        }
                    }
                }

                // --------------------
                // Get sheet metal info
                // --------------------

                //Initialize sheet metal folder.
                SheetMetalFolder Folder = (SheetMetalFolder)Document.FeatureManager.GetSheetMetalFolder();
                // No sheet metal folder means no sheet metal dimensions, and SheetMetalDimensions
                // stays null.
                if (Folder != null)
                {

                    //Get flat pattern dimensions.
                    Feature FolderFeature = Folder.GetFeature();
                    // Dimensions on the folder feature serve as defaults for every sheet metal
                    // feature.
                    SheetMetalDimensions = GetSheetMetalDimensions(FolderFeature, AnnotationViews, DimensionViews);

                    //Get sheet metal dimensions.
                    foreach (Feature SheetMetalReference in (object[])Folder.GetSheetMetals())
                    {
                        string[] FeatureDimensions = GetSheetMetalDimensions(SheetMetalReference, AnnotationViews, DimensionViews);
                        // If two sheet metal features share a name, the first one's dimensions are
                        // kept.
                        if (!SheetMetalFeatureDimensions.ContainsKey(SheetMetalReference.Name))
                        {
                            SheetMetalFeatureDimensions.Add(SheetMetalReference.Name, FeatureDimensions);
                        }
                    }
                }

                // --------------------------------
                // Get dimensions from main bodies.
                // --------------------------------

                //Initialize features.
                Feature FeatureReference = (Feature)Document.FirstFeature();
                // Walks every feature of the part; a feature's dimensions are filed under the body
                // of its first face.
                while (FeatureReference != null)
                {

                    //Initialize faces.
                    object[] Faces = (object[])FeatureReference.GetFaces();
                    // Features without faces have no body to file dimensions under and are
                    // skipped.
                    if (Faces == null || Faces.Length == 0)
                    {
                        FeatureReference = (Feature)FeatureReference.GetNextFeature();
                        continue;
                    }

                    //Initialize body.
                    Body2 Body = (Body2)((Face2)Faces[0]).GetBody();

                    //Iterate over dimensions.
                    DisplayDimension DimensionReference = (DisplayDimension)FeatureReference.GetFirstDisplayDimension();
                    while (DimensionReference != null)
                    {

                        //Get annotation view.
                        AnnotationView AnnotationView = ((Annotation)DimensionReference.GetAnnotation()).AnnotationView;
                        // This return happens before the preference toggle is changed and before
                        // any drawing exists, so nothing needs restoring.
                        if (AnnotationView == null)
                        {
                            AddIn.App.SendMsgToUser2("Unable to get annotation view for dimension. Please ensure that the \"Show Feature Dimensions\" option is enabled for the \"Annotations\" view folder.", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
                            return;
                        }
                        string FeatureName = ((Feature)AnnotationView).Name;

                        //Skip if annotation view is flat pattern.
                        if (!AnnotationViews.ContainsKey(FeatureName)
                            || !DimensionReference.MarkedForDrawing)
                        {
                            // Dimensions on unmapped views or not marked for drawing are passed
                            // over.
                            DimensionReference = (DisplayDimension)FeatureReference.GetNextDisplayDimension(DimensionReference);
                            continue;
                        }

                        //Get dimension name.
                        Dimension Dimension = DimensionReference.GetDimension2(0);

                        //Add names.
                        if (!string.IsNullOrEmpty(GetConnectedBodyName(DimensionReference, Body.Name)))
                        {
                            // A dimension attached to a second body goes into the Additional maps
                            // and appears only on callout sheets; a dimension on this body alone
                            // goes into the main maps.
                            AddNames(Body.Name, AnnotationViews[FeatureName], Dimension.FullName, AdditionalViewOrientationNames, AdditionalDimensionNames, AdditionalDimensionViews);
                        }
                        else
                        {
                            AddNames(Body.Name, AnnotationViews[FeatureName], Dimension.FullName, ViewOrientationNames,  DimensionNames, DimensionViews);
                        }
                        DimensionReference = (DisplayDimension)FeatureReference.GetNextDisplayDimension(DimensionReference);
                    }
                    // Features built on a sheet metal feature take over its dimensions; a null
                    // result from GetParents is read as no parents.
                    foreach (Feature ParentFeature in (object[])FeatureReference.GetParents() ?? Array.Empty<object>())
                    {
                        if (SheetMetalFeatureDimensions.ContainsKey(ParentFeature.Name))
                        {
                            string[] SheetDimensions = SheetMetalFeatureDimensions[ParentFeature.Name];
                            // Slot by slot, a missing feature dimension is replaced by the folder
                            // default in the same slot. SheetMetalDimensions is set whenever this
                            // runs, since SheetMetalFeatureDimensions only has entries when the
                            // folder existed.
                            for (int i = 0; i < SheetDimensions.Length; i++)
                            {
                                if (string.IsNullOrEmpty(SheetDimensions[i]))
                                {
                                    if (!string.IsNullOrEmpty(SheetMetalDimensions[i]))
                                    {
                                        // The orientation comes from DimensionViews, which
                                        // GetSheetMetalDimensions filled, so the folder default
                                        // must have been recorded there.
                                        AddNames(Body.Name, DimensionViews[SheetMetalDimensions[i]], SheetMetalDimensions[i], ViewOrientationNames, DimensionNames, DimensionViews);
                                    }
                                }
                                else
                                {
                                    // The feature's own dimension, whose orientation
                                    // GetSheetMetalDimensions stored.
                                    AddNames(Body.Name, DimensionViews[SheetDimensions[i]], SheetDimensions[i], ViewOrientationNames, DimensionNames, DimensionViews);
                                }
                            }
                        }
                    }

                    //Go to next feature.
                    FeatureReference = (Feature)FeatureReference.GetNextFeature();
                }

                // -----------------------------
                // Get drawing view information.
                // -----------------------------

                //Declarations.
                var CalloutAttributes = new List<Attribute>();
                // Bodies, PropertyArrays and CutListBodyNames gain one entry per cut list folder, at the same
                // index. The per-body loop below relies on that alignment.
                var Bodies = new List<DispatchWrapper[]>();
                var PropertyArrays = new List<string[]>();
                var CalloutBodyNames = new List<string>();
                // CalloutBodyNames and CalloutAttributes grow together, one entry per attributed body
                // whose feature is not suppressed. ViewBodies is built from them in the same
                // order.
                var CutListBodyNames = new List<string>();
                // Every body of every cut list folder by name, so callout attributes can refer to
                // bodies; Dictionary.Add throws if two bodies share a name.
                var BodiesByName = new Dictionary<string, Body2>();

                //Iterate over cut lists.
                Feature SubFeature = (Feature)Configuration.GetFirstSubFeature();
                // Walks the sub features of the configuration feature taken from the first
                // selected object; only cut list folders are used.
                while (SubFeature != null)
                {

                    //Look for properties.
                    if (SubFeature.GetTypeName2() == "CutListFolder")
                    {

                        //Declarations.
                        string[] Properties = new string[3];
                        // Added before the property manager check so PropertyArrays keeps one
                        // entry per folder even when no properties are read; unread slots stay
                        // null and ReplaceOccurrences skips them.
                        PropertyArrays.Add(Properties);

                        //Get properties.
                        CustomPropertyManager PropertyManager = SubFeature.CustomPropertyManager;
                        if (PropertyManager != null)
                        {

                            //Get part number.
                            string Value;
                            string ResolvedValue;
                            bool WasResolved;
                            bool LinkResolved;
                            // A blank property name setting skips the lookup, and only resolved
                            // values are stored.
                            if (!string.IsNullOrEmpty(AddIn.PartNumberProperty))
                            {
                                if (PropertyManager.Get6(AddIn.PartNumberProperty, false, out Value, out ResolvedValue, out WasResolved, out LinkResolved) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
                                {
                                    Properties[0] = ResolvedValue;
                                }
                            }

                            //Get title.
                            if (!string.IsNullOrEmpty(AddIn.TitleProperty))
                            {
                                if (PropertyManager.Get6(AddIn.TitleProperty, false, out Value, out ResolvedValue, out WasResolved, out LinkResolved) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
                                {
                                    Properties[1] = ResolvedValue;
                                }
                            }

                            //Get material.
                            if (!string.IsNullOrEmpty(AddIn.MaterialProperty))
                            {
                                if (PropertyManager.Get6(AddIn.MaterialProperty, false, out Value, out ResolvedValue, out WasResolved, out LinkResolved) == (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
                                {
                                    Properties[2] = ResolvedValue;
                                }
                            }
                        }

                        //Get bodies.
                        BodyFolder BodyFolder = (BodyFolder)SubFeature.GetSpecificFeature2();
                        // Bodies of this cut list folder.
                        object[] BodyArray = (object[])BodyFolder.GetBodies();
                        Body2 BodyReference;
                        foreach (object BodyObject in BodyArray)
                        {
                            BodyReference = (Body2)BodyObject;

                            //Store ignored body.
                            Attribute Attribute = AddIn.GetAttribute(BodyReference);
                            // Bodies with an attribute become callout bodies, provided the feature
                            // named by the attribute is not suppressed in the active
                            // configuration.
                            if (Attribute != null)
                            {
                                Feature AttributeFeature = (Feature)((PartDoc)Document).FeatureByName(Attribute.GetName());
                                string[] ConfigurationNames = new string[] { Document.ConfigurationManager.ActiveConfiguration.Name };
                                // IsSuppressed2 answers once per configuration name given; with
                                // one name, index 0 is the active configuration.
                                if (((bool[])AttributeFeature.IsSuppressed2((int)swInConfigurationOpts_e.swThisConfiguration, ConfigurationNames))[0] == false)
                                {
                                    CalloutBodyNames.Add(BodyReference.Name);
                                    CalloutAttributes.Add(Attribute);
                                }
                            }
                            // Stored whether or not the body has an attribute.
                            BodiesByName.Add(BodyReference.Name, BodyReference);
                        }

                        //Store good body.
                        BodyReference = (Body2)BodyArray[0];
                        // Only the first body of a folder stands for it on its sheet, so BodyArray
                        // must not be empty. It is wrapped in a one-element DispatchWrapper array
                        // because View.Bodies takes an array of COM objects.
                        CutListBodyNames.Add(BodyReference.Name);
                        {
                            var BodyWrapper = new DispatchWrapper[1];
                            BodyWrapper[0] = new DispatchWrapper(BodyReference);
                            Bodies.Add(BodyWrapper);
                        }
                    }

                    //Go to next sub feature.
                    SubFeature = (Feature)SubFeature.GetNextSubFeature();
                }

                //Iterate over ignored bodies.
                var ViewBodies = new List<KeyValuePair<string, DispatchWrapper[]>>();
                // One ViewBodies entry per callout attribute, in CalloutAttributes order, so index
                // i matches CalloutBodyNames[i] in the callout sheet loop.
                foreach (Attribute CalloutAttribute in CalloutAttributes)
                {

                    //Get bodies and view name parameters.
                    string CalloutViewName = ((Parameter)CalloutAttribute.GetParameter("ViewName")).GetStringValue();
                    // The Bodies parameter is a JSON string array of body names. Each name must
                    // exist in BodiesByName or the indexer throws.
                    string[] BodyNamesArray = JsonSerializer.Deserialize<string[]>(((Parameter)CalloutAttribute.GetParameter("Bodies")).GetStringValue());

                    //Store bodies.
                    DispatchWrapper[] CalloutBodies = new DispatchWrapper[BodyNamesArray.Length];
                    for (int j = 0; j < BodyNamesArray.Length; j++)
                    {
                        // Body names from the attribute are turned back into bodies through
                        // BodiesByName.
                        CalloutBodies[j] = new DispatchWrapper(BodiesByName[BodyNamesArray[j]]);
                    }

                    //Store the view orientation and bodies.
                    ViewBodies.Add(new KeyValuePair<string, DispatchWrapper[]>(CalloutViewName, CalloutBodies));
                }

                //Get bounding box.
                PartDoc PartDocument = (PartDoc)Document;
                // GetPartBox returns two corners, { x1, y1, z1, x2, y2, z2 }, so each extent is
                // the absolute difference of matching entries.
                double[] BoxReference = (double[])PartDocument.GetPartBox(true);
                double Width = Math.Abs(BoxReference[3] - BoxReference[0]);
                double Depth = Math.Abs(BoxReference[4] - BoxReference[1]);
                double Height = Math.Abs(BoxReference[5] - BoxReference[2]);
                // The largest extent of the part sets where new views are first created.
                double Largest = Width;
                if (Largest < Depth)
                {
                    Largest = Depth;
                }
                if (Largest < Height)
                {
                    Largest = Height;
                }

                //Store preferences.
                if (AddIn.App.GetUserPreferenceToggle(ViewPreferenceToggle) == true)
                {
                    ToggleState = true;
                    AddIn.App.SetUserPreferenceToggle(ViewPreferenceToggle, false);
                }

                // ---------------
                // Create drawing.
                // ---------------

                //Insert new drawing.
                Document = (ModelDoc2)AddIn.App.NewDocument(AddIn.DrawingTemplate, (int)swDwgPaperSizes_e.swDwgPaperBsize, 0, 0);
                // From here on Document is the new drawing, not the part; views still come from
                // ModelPath.
                if (Document == null)
                {
                    throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x4: Failed to create new Drawing. Please check the template path.");
                }
                DrawingDoc DrawingDocument = (DrawingDoc)Document;

                //Store the drawing boundaries.
                GetBoundaries(Document.Extension);

                //Initialize size constants.
                Sheet Sheet = (Sheet)DrawingDocument.GetCurrentSheet();
                DrawingDocument.EditSheet();
                // Entries 2 and 3 of the sheet properties give the default scale and are reused as
                // the scale of every added sheet.
                double[] SheetProperties = (double[])Sheet.GetProperties2();
                if (SheetProperties == null)
                {
                    throw new ApplicationDefinedException("DrawingGenterator.GeneratorPropertyPageHandler.AfterClose error code 0x5: Failed to get sheet Properties.");
                }
                // Entries of 1 and 2 give 0.5, a sheet at 1:2.
                _DefaultSheetScale = SheetProperties[2] / SheetProperties[3];
                int Padding = 10;
                // Every new view is first created at (Distance, Distance) and then moved by Center
                // or SetAngled. A largest extent of 0.5 at a default scale of 0.5 gives -(10 * 0.5
                // * 0.5) = -2.5.
                double Distance = -(Padding * _DefaultSheetScale * Largest);
                // Template reused for every added sheet.
                string Template = Sheet.GetTemplateName();

                //Initialize definition constants.
                bool DisplayState;
                // Views of the sheet being built, cleared after each sheet so SetScale and
                // FormatViews see only that sheet's views, in the order their orientation list was
                // walked.
                var Views = new List<View>();
                // Set only when there is more than one cut list folder, which is also the only
                // case in which later sheets are added, so the later NewSheet3 calls that read its
                // name have it.
                View IsometricView = null;
                // Cut list feature the callout views link to, also set only when there are several
                // folders.
                Feature CutListFeature = null;
                // Counts sheets as they are made; added sheets are named from it, starting at
                // Sheet2.
                int SheetCount = 1;

                // ---------------------------------
                // Create weldment drawing sheet(s).
                // ---------------------------------

                if (Bodies.Count > 1)
                {
                    //Insert drawing views.
                    IsometricView = DrawingDocument.CreateDrawViewFromModelView3(ModelPath, "*Isometric", Distance, Distance, 0);
                    // With several cut list folders, the first sheet gets an isometric view of the
                    // whole part, scaled and centered on the full area, with the cut list table
                    // linked to it.
                    Views.Add(IsometricView);
                    // Shaded when the isometric setting is on, hidden lines otherwise; the quality
                    // and edge flags come from the page settings.
                    DisplayState = IsometricView.SetDisplayMode4(false,
                        AddIn.IsometricViews ? (int)swDisplayMode_e.swSHADED : (int)swDisplayMode_e.swHIDDEN,
                        !AddIn.UsePrecisionQuality,
                        AddIn.ShowEdges,
                        AddIn.UsePrecisionQuality);
                    if (!DisplayState)
                    {
                        throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x6: Failed to set " + IsometricView.GetName2() + " display mode.");
                    }
                    // Scales the sheet to fit this single view, then centers it on the full usable
                    // area.
                    SetScale(DrawingDocument, Views);
                    Center(IsometricView, _DrawingXMin, _DrawingYMin, _DrawingXMax, _DrawingYMax);
                    Views.Clear();

                    //Insert and link cut list to view.
                    WeldmentCutListAnnotation CutList = (WeldmentCutListAnnotation)IsometricView.InsertWeldmentTable(true, 0, 0, (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight, IsometricView.ReferencedConfiguration, AddIn.CutListTemplate);
                    // A null table means the cut list could not be inserted, and the message
                    // points to the template and configuration.
                    if (CutList == null)
                    {
                        throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x7: Failed to insert weldment table. Please check the template path and make sure the active configuration is \"Default<As Welded>\".");
                    }
                    CutListFeature = (Feature)CutList.WeldmentCutListFeature.GetFeature();
                    // Links the view to the cut list; a failed link aborts the build.
                    if (!IsometricView.SetKeepLinkedToBOM(true, CutListFeature.Name))
                    {
                        throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x8: Failed to link cut list and " + IsometricView.GetName2() + ".");
                    }
                    Document.GraphicsRedraw2();

                    //Create additional sheets.
                    SheetCount++;
                    // One sheet per callout body; index i runs over CalloutBodyNames and
                    // ViewBodies together.
                    for (int i = 0; i < ViewBodies.Count; i++)
                    {

                        //Insert sheet.
                        string SheetName = "Sheet" + SheetCount;
                        // Each added sheet takes the first sheet's scale and template.
                        if (!DrawingDocument.NewSheet3(SheetName, (int)swDwgPaperSizes_e.swDwgPapersUserDefined, (int)swDwgTemplates_e.swDwgTemplateCustom, SheetProperties[2], SheetProperties[3], false, Template, 0, 0, IsometricView.Name))
                        {
                            throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x9: Failed to create " + SheetName + ".");
                        }
                        if (!DrawingDocument.ActivateSheet(SheetName))
                        {
                            throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xA: Failed to activate " + SheetName + ".");
                        }

                        //Store view name.
                        string BodyName = CalloutBodyNames[i];
                        // Orientation list for the callout: the attribute's view name, then
                        // Isometric and Front if missing, and Left when Back is present without
                        // it. The list order is also the order of Views, so IndexOf finds the
                        // matching view for SetAngled.
                        if (!AdditionalViewOrientationNames.ContainsKey(BodyName))
                        {
                            AdditionalViewOrientationNames.Add(BodyName, new List<string>() { ViewBodies[i].Key });
                        }
                        if (!AdditionalViewOrientationNames[BodyName].Contains(ViewBodies[i].Key))
                        {
                            AdditionalViewOrientationNames[BodyName].Add(ViewBodies[i].Key);
                        }
                        if (!AdditionalViewOrientationNames[BodyName].Contains("*Isometric"))
                        {
                            AdditionalViewOrientationNames[BodyName].Add("*Isometric");
                        }
                        if (!AdditionalViewOrientationNames[BodyName].Contains("*Front"))
                        {
                            AdditionalViewOrientationNames[BodyName].Add("*Front");
                        }
                        if (AdditionalViewOrientationNames[BodyName].Contains("*Back")
                            && !AdditionalViewOrientationNames[BodyName].Contains("*Left"))
                        {
                            AdditionalViewOrientationNames[BodyName].Add("*Left");
                        }

                        //Create views.
                        foreach (string ViewName in AdditionalViewOrientationNames[BodyName])
                        {
                            //Insert view.
                            View ViewReference = DrawingDocument.CreateDrawViewFromModelView3(ModelPath, ViewName, Distance, Distance, 0);
                            // Restricts the view to the bodies named by the attribute.
                            ViewReference.Bodies = ViewBodies[i].Value;

                            //Store ViewReference.
                            Views.Add(ViewReference);

                            //Adjust display.
                            if (ViewName == "*Isometric")
                            {
                                // Isometric uses the isometric shading setting; other callout
                                // views use the weld callout setting.
                                DisplayState = ViewReference.SetDisplayMode4(false,
                                    AddIn.IsometricViews ? (int)swDisplayMode_e.swSHADED : (int)swDisplayMode_e.swHIDDEN,
                                    !AddIn.UsePrecisionQuality,
                                    AddIn.ShowEdges,
                                    AddIn.UsePrecisionQuality);
                            }
                            else
                            {
                                DisplayState = ViewReference.SetDisplayMode4(false,
                                    AddIn.WeldCalloutViews ? (int)swDisplayMode_e.swSHADED : (int)swDisplayMode_e.swHIDDEN,
                                    !AddIn.UsePrecisionQuality,
                                    AddIn.ShowEdges,
                                    AddIn.UsePrecisionQuality);
                            }
                            if (!DisplayState)
                            {
                                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xB: Failed to set " + ViewReference.GetName2() + " display mode.");
                            }

                            //Link cut list.
                            if (!ViewReference.SetKeepLinkedToBOM(true, CutListFeature.Name))
                            {
                                throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xC: Failed to link cut list and " + ViewReference.GetName2() + ".");
                            }
                        }

                        //Format sheet.
                        SetScale(DrawingDocument, Views);
                        // Callout sheets use the Additional maps; a body without connecting
                        // dimensions passes null and gets none.
                        FormatViews(
                            Document,
                            AdditionalDimensionViews,
                            Views,
                            AdditionalViewOrientationNames[BodyName],
                            AdditionalDimensionNames.ContainsKey(BodyName) ? AdditionalDimensionNames[BodyName] : null);

                        //Align view to isometric view.
                        SetAngled(Views[AdditionalViewOrientationNames[BodyName].IndexOf("*Front")],
                            Views[AdditionalViewOrientationNames[BodyName].IndexOf("*Isometric")]);
                        // Cleared so the next sheet starts with an empty view list.
                        Views.Clear();

                        //Update graphics.
                        Document.GraphicsRedraw2();

                        //Update sheet count.
                        SheetCount++;
                    }
                }

                // ---------------
                // Format drawing.
                // ---------------

                //Iterate over bodies.
                for (int i = 0; i < Bodies.Count; i++)
                {

                    //Declarations
                    View SheetView;
                    // A single cut list folder draws on the template's first sheet; several
                    // folders get one new sheet each after the callout sheets.
                    if (Bodies.Count > 1)
                    {
                        //Initialize sheet name.
                        string SheetName = "Sheet" + SheetCount;

                        //Insert and activate sheet.
                        if (!DrawingDocument.NewSheet3(SheetName, (int)swDwgPaperSizes_e.swDwgPapersUserDefined, (int)swDwgTemplates_e.swDwgTemplateCustom, SheetProperties[2], SheetProperties[3], false, Template, 0, 0, IsometricView.Name))
                        {
                            throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xD: Failed to create " + SheetName + ".");
                        }
                        if (!DrawingDocument.ActivateSheet(SheetName))
                        {
                            throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xE: Failed to activate " + SheetName + ".");
                        }
                    }

                    //Populate proeprties.
                    SheetView = (View)DrawingDocument.GetFirstView();
                    // GetFirstView returns the sheet's own view, whose notes receive this folder's
                    // part number, title and material; PropertyArrays[i] belongs to the same
                    // folder as Bodies[i].
                    ReplaceOccurrences(SheetView, PropertyArrays[i]);

                    //Store view name.
                    string BodyName = CutListBodyNames[i];
                    // Orientation list for the body: its dimension views plus Front, Left when
                    // Back is present without it or when Front stands alone, and Isometric last. A
                    // body with only Top dimensions gives [Top, Front, Isometric]; a body without
                    // dimensions gives [Front, Left, Isometric].
                    if (!ViewOrientationNames.ContainsKey(BodyName))
                    {
                        ViewOrientationNames.Add(BodyName, new List<string>() { "*Front" });
                    }
                    else
                    {
                        if (!ViewOrientationNames[BodyName].Contains("*Front"))
                        {
                            ViewOrientationNames[BodyName].Add("*Front");
                        }
                        if (ViewOrientationNames[BodyName].Contains("*Back")
                            && !ViewOrientationNames[BodyName].Contains("*Left"))
                        {
                            ViewOrientationNames[BodyName].Add("*Left");
                        }
                    }
                    // Count is 1 only when the list is just Front, so a second view is added.
                    if (ViewOrientationNames[BodyName].Count == 1)
                    {
                        ViewOrientationNames[BodyName].Add("*Left");
                    }
                    // Isometric is appended last, and since the main lists only hold standard
                    // orientations it appears once.
                    ViewOrientationNames[BodyName].Add("*Isometric");

                    //Create views.
                    foreach (string ViewName in ViewOrientationNames[BodyName])
                    {
                        //Insert view.
                        View ViewReference = DrawingDocument.CreateDrawViewFromModelView3(ModelPath, ViewName, Distance, Distance, 0);
                        // Restricts the view to the folder's representative body.
                        ViewReference.Bodies = Bodies[i];

                        //Store ViewReference.
                        Views.Add(ViewReference);

                        //Adjust display.
                        if (ViewName == "*Isometric")
                        {
                            // Isometric uses the isometric setting, other views the non-isometric
                            // one.
                            DisplayState = ViewReference.SetDisplayMode4(false,
                                AddIn.IsometricViews ? (int)swDisplayMode_e.swSHADED : (int)swDisplayMode_e.swHIDDEN,
                                !AddIn.UsePrecisionQuality,
                                AddIn.ShowEdges,
                                AddIn.UsePrecisionQuality);
                        }
                        else
                        {
                            DisplayState = ViewReference.SetDisplayMode4(false,
                                AddIn.NonIsometricViews ? (int)swDisplayMode_e.swSHADED : (int)swDisplayMode_e.swHIDDEN,
                                !AddIn.UsePrecisionQuality,
                                AddIn.ShowEdges,
                                AddIn.UsePrecisionQuality);
                        }
                        if (!DisplayState)
                        {
                            throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0xF: Failed to set " + ViewReference.GetName2() + " display mode.");
                        }
                    }

                    //Format sheet.
                    SetScale(DrawingDocument, Views);
                    // Body sheets use the main maps; null when the body has no dimensions of its
                    // own.
                    FormatViews(
                        Document,
                        DimensionViews,
                        Views,
                        ViewOrientationNames[BodyName],
                        DimensionNames.ContainsKey(BodyName) ? DimensionNames[BodyName] : null);

                    //Align view to isometric view.
                    SetAngled(Views[ViewOrientationNames[BodyName].IndexOf("*Front")],
                        Views[ViewOrientationNames[BodyName].IndexOf("*Isometric")]);
                    // Cleared so the next body's sheet starts with an empty view list.
                    Views.Clear();

                    //Update graphics.
                    Document.GraphicsRedraw2();

                    //Update sheet count.
                    SheetCount++;
                }

                // -----------
                // Show first.
                // -----------

                //Activate first sheet.
                string[] SheetNames = (string[])DrawingDocument.GetSheetNames();
                // Ends on the first sheet the drawing lists.
                if (!DrawingDocument.ActivateSheet(SheetNames[0]))
                {
                    throw new ApplicationDefinedException("DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x10: Failed to activate " + SheetNames[0] + ".");
                }

                //Reset preferences.
                if (ToggleState)
                {
                    // Restores the preference only if it was switched off above.
                    AddIn.App.SetUserPreferenceToggle(ViewPreferenceToggle, true);
                }
            }

            //Send error message.
            catch (Exception Ex)
            {
                // Every failure above ends here, whether thrown by this code or by an API call;
                // nothing built so far is closed or undone.
                Utility.DisplayMessage(AddIn.App, Ex, "DrawingGenerator.GeneratorPropertyPageHandler.AfterClose error code 0x11");

                //Reset preferences.
                if (ToggleState)
                {
                    // The preference is restored on the error path too.
                    AddIn.App.SetUserPreferenceToggle(ViewPreferenceToggle, true);
                }
            }
        }

        //******************************************************************************
        //Public Methods
        //******************************************************************************

        public GeneratorPropertyPageHandler(Application AddIn, string ModelPath)
        {

            //Update pass-in variables.
            this.AddIn = AddIn;
            this.ModelPath = ModelPath;
            // CloseReason holds 0 until OnClose records the real reason.
            this.CloseReason = 0;
        }

        public void OnClose(int Reason)
        {
            // Only records the reason; the drawing work waits for AfterClose, which reads it.
            CloseReason = Reason;
        }

        public void OnButtonPress(int ID)
        {
            try
            {
                // Browse buttons open a file dialog filtered to the template type and, on
                // confirmation, update both the stored path and its textbox.
                if (ID == AddIn.DrawingTemplateBrowseResourceID)
                {
                    OpenFileDialog Dialog = new OpenFileDialog
                    {
                        InitialDirectory = AddIn.DrawingTemplate,
                        Filter = "SolidWorks Drawing Template (*.drwdot)|*.drwdot",
                        Title = "Select Drawing Template"
                    };
                    // ShowDialog from Microsoft.Win32 returns a nullable bool, so only an explicit
                    // true counts; cancelling leaves the setting unchanged.
                    if (Dialog.ShowDialog() == true)
                    {
                        AddIn.DrawingTemplate = Dialog.FileName;
                        AddIn.DrawingTemplateControl.Text = AddIn.DrawingTemplate;
                    }
                }
                else if (ID == AddIn.CutListTemplateBrowseResourceID)
                {
                    OpenFileDialog Dialog = new OpenFileDialog
                    {
                        InitialDirectory = AddIn.CutListTemplate,
                        Filter = "SolidWorks Weldment Cut List Template (*.sldwldtbt)|*.sldwldtbt",
                        Title = "Select Weldment Cut List Template"
                    };
                    if (Dialog.ShowDialog() == true)
                    {
                        AddIn.CutListTemplate = Dialog.FileName;
                        AddIn.CutListTemplateControl.Text = AddIn.CutListTemplate;
                    }
                }
            }

            //Send error message.
            catch (Exception Ex)
            {
                Utility.DisplayMessage(AddIn.App, Ex, "DrawingGenerator.GeneratorPropertyPageHandler.OnButtonPress error code 0x1");
            }
        }

        public void OnCheckboxCheck(int ID, bool IsChecked)
        {
            try
            {
                // Each checkbox ID maps to one AddIn flag read by AfterClose; other IDs are
                // ignored.
                if (ID == AddIn.ShowEdgesResourceID)
                {
                    AddIn.ShowEdges = IsChecked;
                }
                else if (ID == AddIn.NonIsometricViewsResourceID)
                {
                    AddIn.NonIsometricViews = IsChecked;
                }
                else if (ID == AddIn.IsometricViewsResourceID)
                {
                    AddIn.IsometricViews = IsChecked;
                }
                else if (ID == AddIn.WeldCalloutViewsResourceID)
                {
                    AddIn.WeldCalloutViews = IsChecked;
                }
                else if (ID == AddIn.UsePrecisionQualityResourceID)
                {
                    AddIn.UsePrecisionQuality = IsChecked;
                }
                else if (ID == AddIn.UseFirstAngleProjectionResourceID)
                {
                    // Read by FormatViews and SetAngled when placing views.
                    AddIn.UseFirstAngleProjection = IsChecked;
                }
            }

            //Send error message.
            catch (Exception Ex)
            {
                Utility.DisplayMessage(AddIn.App, Ex, "DrawingGenerator.GeneratorPropertyPageHandler.OnCheckboxCheck error code 0x1");
            }
        }

        public void OnTextboxChanged(int ID, string Text)
        {
            try
            {
                // Text is stored on every change, so AfterClose uses the last value typed.
                if (ID == AddIn.DrawingTemplateResourceID)
                {
                    AddIn.DrawingTemplate = Text;
                }
                else if (ID == AddIn.CutListTemplateResourceID)
                {
                    AddIn.CutListTemplate = Text;
                }
                else if (ID == AddIn.PartNumberPropertyResourceID)
                {
                    // Property names looked up on each cut list folder; an empty name turns that
                    // lookup off.
                    AddIn.PartNumberProperty = Text;
                }
                else if (ID == AddIn.TitlePropertyResourceID)
                {
                    AddIn.TitleProperty = Text;
                }
                else if (ID == AddIn.MaterialPropertyResourceID)
                {
                    AddIn.MaterialProperty = Text;
                }
            }

            //Send error message.
            catch (Exception Ex)
            {
                Utility.DisplayMessage(AddIn.App, Ex, "DrawingGenerator.GeneratorPropertyPageHandler.OnTextboxCheck error code 0x1");
            }
        }

        /// <summary>
        /// The remaining callbacks take no action, and those with results return fixed values.
        /// </summary>
        public void AfterActivation()
        {
        }

        public int OnActiveXControlCreated(int ID, bool Status)
        {
            return 1;
        }

        public void OnComboboxEditChanged(int ID, string Text)
        {
        }

        public void OnComboboxSelectionChanged(int ID, int Item)
        {
        }

        public void OnGainedFocus(int ID)
        {
        }

        public void OnGroupCheck(int ID, bool IsChecked)
        {
        }

        public void OnGroupExpand(int ID, bool IsExpanded)
        {
        }

        public bool OnHelp()
        {
            return false;
        }

        public bool OnKeystroke(int WParameter, int Message, int LParameter, int ID)
        {
            return false;
        }

        public void OnListboxRMBUp(int ID, int XPosition, int YPosition)
        {
        }

        public void OnListboxSelectionChanged(int ID, int Item)
        {
        }

        public void OnLostFocus(int ID)
        {
        }

        public bool OnNextPage()
        {
            return false;
        }

        public void OnNumberboxChanged(int ID, double Value)
        {
        }

        public void OnNumberBoxTrackingCompleted(int ID, double Value)
        {
        }

        public void OnOptionCheck(int ID)
        {
        }

        public void OnPopupMenuItem(int ID)
        {
        }

        public void OnPopupMenuItemUpdate(int ID, ref int Value)
        {
        }

        public bool OnPreview()
        {
            return false;
        }

        public bool OnPreviousPage()
        {
            return false;
        }

        public void OnRedo()
        {
        }

        public void OnSelectionboxCalloutCreated(int ID)
        {
        }

        public void OnSelectionboxCalloutDestroyed(int ID)
        {
        }

        public void OnSelectionboxFocusChanged(int ID)
        {
        }

        public void OnSelectionboxListChanged(int ID, int Count)
        {
        }

        public void OnSliderPositionChanged(int ID, double Value)
        {
        }

        public void OnSliderTrackingCompleted(int ID, double Value)
        {
        }

        /// <summary>
        /// Every selection is accepted.
        /// </summary>
        public bool OnSubmitSelection(int ID, object Selection, int SelectionType, ref string Text)
        {
            return true;
        }

        /// <summary>
        /// Returns true for every tab click.
        /// </summary>
        public bool OnTabClicked(int ID)
        {
            return true;
        }

        public void OnUndo()
        {
        }

        public void OnWhatsNew()
        {
        }

        public int OnWindowFromHandleControlCreated(int ID, bool Status)
        {
            return 1;
        }
    }
}
