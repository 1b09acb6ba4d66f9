// Stand-in of SolidWorks' drawings (SolidWorks.Interop.sldworks): sheets made from a drawing template, drawing
// views of an open part with their outlines, title-block notes, dimensions and the weldment cut list. SolidWorks
// can't run here; this plain stand-in works from the template files and the part, with the members the add-in calls.
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    public class DrawingDoc : ModelDoc2
    {
        public List<Sheet> Sheets = new List<Sheet>();
        public List<WeldmentCutListAnnotation> Tables = new List<WeldmentCutListAnnotation>();
        public Sheet CurrentSheet;
        internal int ViewCount;

        public object GetCurrentSheet()
        {
            return CurrentSheet;
        }

        public void EditSheet()
        {
        }

        /// <summary>
        /// Adds a sheet from a drawing template, with the given scale; false when the name is taken.
        /// </summary>
        public bool NewSheet3(string Name, int PaperSize, int TemplateIn, double Scale1, double Scale2, bool FirstAngle, string TemplateName, double Width, double Height, string PropertyViewName)
        {
            if (Sheets.Any(Sheet => Sheet.Name == Name) || !File.Exists(TemplateName))
            {
                return false;
            }
            var Sheet = new Sheet { Drawing = this, Name = Name, TemplateName = TemplateName, Scale1 = Scale1, Scale2 = Scale2 };
            Sheet.Views.Add(new View { Sheet = Sheet, Name = Name, Notes = DrawingTemplate.Read(TemplateName).Notes.Select(Text => new Note { PropertyLinkedText = Text }).ToList() });
            Sheets.Add(Sheet);
            CurrentSheet ??= Sheet;
            return true;
        }

        public bool ActivateSheet(string Name)
        {
            CurrentSheet = Sheets.FirstOrDefault(Sheet => Sheet.Name == Name) ?? CurrentSheet;
            return CurrentSheet.Name == Name;
        }

        public object GetSheetNames()
        {
            return Sheets.Select(Sheet => Sheet.Name).ToArray();
        }

        /// <summary>
        /// The current sheet's own view, which holds the title block; GetNextView gives its drawing views.
        /// </summary>
        public object GetFirstView()
        {
            return CurrentSheet.Views[0];
        }

        /// <summary>
        /// A view of a standard or named view of the open part at ModelName; null when either is unknown.
        /// </summary>
        public View CreateDrawViewFromModelView3(string ModelName, string ViewName, double X, double Y, double Z)
        {
            PartDoc Part = App.Documents.OfType<PartDoc>().FirstOrDefault(Document => Document.PathName == ModelName);
            double[] Rotation = Part?.Rotation(ViewName);
            if (Rotation == null)
            {
                return null;
            }
            var View = new View { Sheet = CurrentSheet, Part = Part, Name = "Drawing View" + ++ViewCount, OrientationName = ViewName, Rotation = Rotation, Position = new[] { X, Y } };
            CurrentSheet.Views.Add(View);
            return View;
        }

        /// <summary>
        /// Puts each dimension of the part that is marked for drawing into every view of the current sheet.
        /// </summary>
        public object InsertModelAnnotations3(int Source, int Types, bool AllViews, bool DuplicateDimensions, bool HiddenFeatureDimensions, bool UsePlacementInSketch)
        {
            var Inserted = new List<object>();
            foreach (View View in CurrentSheet.Views.Skip(1))
            {
                foreach (DisplayDimension Dimension in View.Part.AllFeatures().SelectMany(Feature => Feature.DisplayDimensions).Where(Dimension => Dimension.MarkedForDrawing))
                {
                    var Copy = new DisplayDimension { Type2 = Dimension.Type2, Dimension = Dimension.Dimension, Annotation = new Annotation { View = View } };
                    View.DisplayDimensions.Add(Copy);
                    Inserted.Add(Copy.Annotation);
                }
            }
            return Inserted.ToArray();
        }
    }

    public class Sheet
    {
        public DrawingDoc Drawing;
        public string Name;
        public string TemplateName;
        public double Scale1;
        public double Scale2;
        /// <summary>
        /// The sheet's own view first, then its drawing views.
        /// </summary>
        public List<View> Views = new List<View>();

        /// <summary>
        /// Paper size, template, scale numerator and denominator, first angle.
        /// </summary>
        public object GetProperties2()
        {
            return new double[] { (int)swDwgPaperSizes_e.swDwgPapersUserDefined, (int)swDwgTemplates_e.swDwgTemplateCustom, Scale1, Scale2, 0 };
        }

        public bool SetScale(double Numerator, double Denominator, bool FirstAngle, bool CheckScale)
        {
            if (Numerator <= 0 || Denominator <= 0)
            {
                return false;
            }
            Scale1 = Numerator;
            Scale2 = Denominator;
            return true;
        }

        public string GetTemplateName()
        {
            return TemplateName;
        }
    }

    public class View
    {
        public Sheet Sheet;
        public PartDoc Part;
        public string Name;
        public string OrientationName;
        public double[] Rotation;
        /// <summary>
        /// The centre of the view on the sheet.
        /// </summary>
        public double[] Position = new double[2];
        /// <summary>
        /// The bodies that the view shows (DispatchWrapper[]); null for all of the part's.
        /// </summary>
        public object Bodies;
        public List<Note> Notes = new List<Note>();
        public List<DisplayDimension> DisplayDimensions = new List<DisplayDimension>();
        public int DisplayMode;
        public bool DraftQuality;
        public bool ShowEdges;
        public bool PrecisionQuality;
        public string LinkedTable;

        public string ReferencedConfiguration
        {
            get
            {
                return Part.ConfigurationManager.ActiveConfiguration.Name;
            }
        }

        /// <summary>
        /// The box of the bodies shown, turned by the view's rotation, its x and y extent times the sheet scale,
        /// around Position: x and y smallest, then largest.
        /// </summary>
        public double[] GetOutline()
        {
            IEnumerable<Body2> Shown = Bodies == null ? Part.Bodies : ((DispatchWrapper[])Bodies).Select(Wrapper => (Body2)Wrapper.WrappedObject);
            double[] Box = Body2.BoxOf(Shown);
            var Corners = from X in new[] { Box[0], Box[3] } from Y in new[] { Box[1], Box[4] } from Z in new[] { Box[2], Box[5] } select new[] { X, Y, Z };
            double Scale = Sheet.Scale1 / Sheet.Scale2;
            double[] Outline = new double[4];
            for (int Axis = 0; Axis < 2; Axis++)
            {
                double[] Projected = Corners.Select(Corner => Corner[0] * Rotation[Axis * 3] + Corner[1] * Rotation[Axis * 3 + 1] + Corner[2] * Rotation[Axis * 3 + 2]).ToArray();
                double Half = (Projected.Max() - Projected.Min()) * Scale / 2;
                Outline[Axis] = Position[Axis] - Half;
                Outline[Axis + 2] = Position[Axis] + Half;
            }
            return Outline;
        }

        public string GetOrientationName()
        {
            return OrientationName;
        }

        public string GetName2()
        {
            return Name;
        }

        public object GetNotes()
        {
            return Notes.Count == 0 ? null : Notes.ToArray<object>();
        }

        public int GetDisplayDimensionCount()
        {
            return DisplayDimensions.Count;
        }

        public object GetDisplayDimensions()
        {
            return DisplayDimensions.Count == 0 ? null : DisplayDimensions.ToArray<object>();
        }

        public object GetNextView()
        {
            return Sheet.Views.ElementAtOrDefault(Sheet.Views.IndexOf(this) + 1);
        }

        public bool SetDisplayMode4(bool UseParent, int Mode, bool DraftQuality, bool ShowEdges, bool PrecisionQuality)
        {
            DisplayMode = Mode;
            this.DraftQuality = DraftQuality;
            this.ShowEdges = ShowEdges;
            this.PrecisionQuality = PrecisionQuality;
            return Enum.IsDefined(typeof(swDisplayMode_e), Mode);
        }

        /// <summary>
        /// Inserts the weldment cut list of the view's part from a cut-list template; null when the template
        /// doesn't exist.
        /// </summary>
        public object InsertWeldmentTable(bool UseAnchorPoint, double X, double Y, int AnchorType, string Configuration, string TableTemplate)
        {
            if (!File.Exists(TableTemplate))
            {
                return null;
            }
            var Table = new WeldmentCutListAnnotation { View = this, TemplateName = TableTemplate, Configuration = Configuration };
            Sheet.Drawing.Tables.Add(Table);
            Table.WeldmentCutListFeature = new WeldmentCutListFeature { Feature = new Feature { Name = "Cut List Table" + Sheet.Drawing.Tables.Count, TypeName = "WeldmentTableFeat", Specific = Table } };
            return Table;
        }

        /// <summary>
        /// Links the view to a cut-list table of the drawing; false when the drawing has none of that name.
        /// </summary>
        public bool SetKeepLinkedToBOM(bool Keep, string TableName)
        {
            if (!Sheet.Drawing.Tables.Any(Table => Table.WeldmentCutListFeature.Feature.Name == TableName))
            {
                return false;
            }
            LinkedTable = Keep ? TableName : null;
            return true;
        }
    }

    public class Note
    {
        public string PropertyLinkedText;
    }

    public class WeldmentCutListAnnotation
    {
        public View View;
        public string TemplateName;
        public string Configuration;
        public WeldmentCutListFeature WeldmentCutListFeature;
    }

    public class WeldmentCutListFeature
    {
        public Feature Feature;

        public object GetFeature()
        {
            return Feature;
        }
    }
}
