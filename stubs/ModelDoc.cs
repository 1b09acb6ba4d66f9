// Stand-in of SolidWorks' documents (SolidWorks.Interop.sldworks): a model's selection, view orientations,
// features and custom properties, and a part with its bodies. SolidWorks can't run here; this plain stand-in
// works from the public data that the tests and the example fill in, with only the members the add-in calls.
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DPartDocEvents_DeleteItemPreNotifyEventHandler(int EntityType, string itemName);

    public delegate int DPartDocEvents_DeleteItemNotifyEventHandler(int EntityType, string itemName);

    public class ModelDoc2
    {
        /// <summary>
        /// The standard views in the order of their ids (1 to 9) and their rotations: the view's x, y and z axes
        /// (z towards the viewer) in model coordinates, 9 values.
        /// </summary>
        public static readonly string[] StandardViewNames = { "*Front", "*Back", "*Left", "*Right", "*Top", "*Bottom", "*Isometric", "*Trimetric", "*Dimetric" };
        public static readonly double[][] StandardRotations =
        {
            new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 },
            new double[] { -1, 0, 0, 0, 1, 0, 0, 0, -1 },
            new double[] { 0, 0, 1, 0, 1, 0, -1, 0, 0 },
            new double[] { 0, 0, -1, 0, 1, 0, 1, 0, 0 },
            new double[] { 1, 0, 0, 0, 0, -1, 0, 1, 0 },
            new double[] { 1, 0, 0, 0, 0, 1, 0, -1, 0 },
            LookingFrom(1, 1, 1),
            LookingFrom(1, 0.6, 1.7),
            LookingFrom(1, 0.5, 1)
        };

        public SldWorks App;
        public string PathName = string.Empty;
        public List<Feature> Features = new List<Feature>();
        /// <summary>
        /// The current view orientation, which the user turns.
        /// </summary>
        public double[] Orientation = (double[])StandardRotations[0].Clone();
        public Dictionary<string, double[]> NamedViews = new Dictionary<string, double[]>();

        public SelectionMgr SelectionManager { get; }
        public ModelDocExtension Extension { get; }
        public ConfigurationManager ConfigurationManager { get; } = new ConfigurationManager();
        public FeatureManager FeatureManager { get; } = new FeatureManager();

        public ModelDoc2()
        {
            SelectionManager = new SelectionMgr();
            Extension = new ModelDocExtension(this);
        }

        private static double[] LookingFrom(double X, double Y, double Z)
        {
            double Length = Math.Sqrt(X * X + Y * Y + Z * Z);
            double[] ZAxis = { X / Length, Y / Length, Z / Length };
            double Side = Math.Sqrt(ZAxis[0] * ZAxis[0] + ZAxis[2] * ZAxis[2]);
            double[] XAxis = { ZAxis[2] / Side, 0, -ZAxis[0] / Side };
            double[] YAxis = { ZAxis[1] * XAxis[2], ZAxis[2] * XAxis[0] - ZAxis[0] * XAxis[2], -ZAxis[1] * XAxis[0] };
            return XAxis.Concat(YAxis).Concat(ZAxis).ToArray();
        }

        /// <summary>
        /// The rotation of a named or standard view, or null.
        /// </summary>
        internal double[] Rotation(string Name)
        {
            if (NamedViews.TryGetValue(Name, out double[] Rotation))
            {
                return (double[])Rotation.Clone();
            }
            int Index = Array.IndexOf(StandardViewNames, Name);
            return Index < 0 ? null : (double[])StandardRotations[Index].Clone();
        }

        /// <summary>
        /// Every feature of the tree, sub-features included.
        /// </summary>
        internal IEnumerable<Feature> AllFeatures()
        {
            return Features.SelectMany(Feature => new[] { Feature }.Concat(Feature.SubFeatures));
        }

        public string GetPathName()
        {
            return PathName;
        }

        public Feature FirstFeature()
        {
            return Feature.First(Features);
        }

        public void NameView(string Name)
        {
            NamedViews[Name] = (double[])Orientation.Clone();
        }

        public void ShowNamedView2(string Name, int Id)
        {
            Orientation = Rotation(Name) ?? Orientation;
        }

        public bool DeleteNamedView(string Name)
        {
            return NamedViews.Remove(Name);
        }

        public string[] GetModelViewNames()
        {
            return StandardViewNames.Concat(NamedViews.Keys).ToArray();
        }

        public double[] GetStandardViewRotation(int Id)
        {
            return (double[])StandardRotations[Id - 1].Clone();
        }

        public void ClearSelection2(bool All)
        {
            SelectionManager.Selected.Clear();
        }

        public bool EditRebuild3()
        {
            return true;
        }

        public void GraphicsRedraw2()
        {
        }
    }

    public class PartDoc : ModelDoc2
    {
        public List<Body2> Bodies = new List<Body2>();
        public List<AnnotationView> AnnotationViews = new List<AnnotationView>();

        public event DPartDocEvents_DeleteItemPreNotifyEventHandler DeleteItemPreNotify;
        public event DPartDocEvents_DeleteItemNotifyEventHandler DeleteItemNotify;

        public Feature FeatureByName(string Name)
        {
            return AllFeatures().FirstOrDefault(Feature => Feature.Name == Name);
        }

        /// <summary>
        /// The box of all bodies: the smallest x, y and z, then the largest.
        /// </summary>
        public object GetPartBox(bool Rounded)
        {
            return Body2.BoxOf(Bodies);
        }

        /// <summary>
        /// Deletes a feature of the tree as the user does, with the notifications before and after.
        /// </summary>
        internal void Delete(Feature Feature)
        {
            DeleteItemPreNotify?.Invoke((int)swNotifyEntityType_e.swNotifyFeature, Feature.Name);
            Features.Remove(Feature);
            (Feature.Specific as Attribute)?.Body.Attributes.Remove((Attribute)Feature.Specific);
            DeleteItemNotify?.Invoke((int)swNotifyEntityType_e.swNotifyFeature, Feature.Name);
        }
    }

    public class ModelDocExtension
    {
        private readonly ModelDoc2 Document;

        /// <summary>
        /// The custom properties of each configuration; the empty name holds the document's own.
        /// </summary>
        public Dictionary<string, CustomPropertyManager> CustomPropertyManager = new Dictionary<string, CustomPropertyManager> { [string.Empty] = new CustomPropertyManager() };

        public ModelDocExtension(ModelDoc2 Document)
        {
            this.Document = Document;
        }

        public object AnnotationViews
        {
            get
            {
                return Document is PartDoc Part && Part.AnnotationViews.Count > 0 ? Part.AnnotationViews.ToArray<object>() : null;
            }
        }

        /// <summary>
        /// Selects a solid body ("SOLIDBODY") or a feature (any other type) of the part by its name.
        /// </summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int Options)
        {
            PartDoc Part = Document as PartDoc;
            object Item = Type == "SOLIDBODY" ? (object)Part?.Bodies.FirstOrDefault(Body => Body.Name == Name) : Part?.FeatureByName(Name);
            return Item != null && Document.SelectionManager.Select(Item, Append);
        }

        public double[] GetNamedViewRotation(string Name)
        {
            return Document.Rotation(Name);
        }

        /// <summary>
        /// Deletes the selected features of a part, or the selected annotations of a drawing.
        /// </summary>
        public bool DeleteSelection2(int Options)
        {
            List<object> Selected = Document.SelectionManager.Selected.ToList();
            Document.SelectionManager.Selected.Clear();
            foreach (object Item in Selected)
            {
                if (Item is Feature Feature && Document is PartDoc Part)
                {
                    Part.Delete(Feature);
                }
                (Item as Annotation)?.View.DisplayDimensions.RemoveAll(Dimension => Dimension.Annotation == Item);
            }
            return Selected.Count > 0;
        }
    }

    public class SelectionMgr
    {
        /// <summary>
        /// The selected objects in selection order.
        /// </summary>
        public List<object> Selected = new List<object>();
        private readonly Stack<List<object>> Suspended = new Stack<List<object>>();

        /// <summary>
        /// The selection type of an object: a solid body, a body folder or none.
        /// </summary>
        public static int TypeOf(object Item)
        {
            if (Item is Body2)
            {
                return (int)swSelectType_e.swSelSOLIDBODIES;
            }
            return Item is Feature Feature && Feature.Specific is BodyFolder ? (int)swSelectType_e.swSelBODYFOLDER : 0;
        }

        /// <summary>
        /// Selects an object, added to the selection or in its place.
        /// </summary>
        internal bool Select(object Item, bool Append)
        {
            if (!Append)
            {
                Selected.Clear();
            }
            if (!Selected.Contains(Item))
            {
                Selected.Add(Item);
            }
            return true;
        }

        public int GetSelectedObjectCount2(int Mark)
        {
            return Selected.Count;
        }

        public dynamic GetSelectedObject6(int Index, int Mark)
        {
            return Index >= 1 && Index <= Selected.Count ? Selected[Index - 1] : null;
        }

        /// <summary>
        /// Puts the selection aside; a new, empty one begins.
        /// </summary>
        public int SuspendSelectionList()
        {
            Suspended.Push(Selected);
            Selected = new List<object>();
            return Suspended.Peek().Count;
        }

        /// <summary>
        /// Gives back the selection that was put aside, with the current one added when asked.
        /// </summary>
        public bool ResumeSelectionList2(bool KeepCurrent)
        {
            if (Suspended.Count == 0)
            {
                return false;
            }
            List<object> Current = Selected;
            Selected = Suspended.Pop();
            if (KeepCurrent)
            {
                Selected.AddRange(Current.Except(Selected));
            }
            return true;
        }
    }

    public class ConfigurationManager
    {
        public Configuration ActiveConfiguration { get; } = new Configuration();
    }

    public class Configuration
    {
        public string Name = "Default";
    }

    public class FeatureManager
    {
        public SheetMetalFolder SheetMetalFolder;

        public object GetSheetMetalFolder()
        {
            return SheetMetalFolder;
        }
    }

    public class CustomPropertyManager
    {
        /// <summary>
        /// Each property's value; a value $PRP:"Name" links to another property of the same manager.
        /// </summary>
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        /// <summary>
        /// Gets a property's value and resolves it: a link resolves when the property it names does.
        /// </summary>
        public int Get6(string FieldName, bool UseCachedValue, out string ValueOut, out string ResolvedValueOut, out bool WasResolved, out bool LinkToProperty)
        {
            ResolvedValueOut = string.Empty;
            WasResolved = LinkToProperty = false;
            if (!Properties.TryGetValue(FieldName, out ValueOut))
            {
                ValueOut = string.Empty;
                return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent;
            }
            ResolvedValueOut = ValueOut;
            if (ValueOut.StartsWith("$PRP:\"") && ValueOut.EndsWith("\""))
            {
                LinkToProperty = true;
                if (Get6(ValueOut.Substring(6, ValueOut.Length - 7), UseCachedValue, out _, out ResolvedValueOut, out _, out _) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue)
                {
                    ResolvedValueOut = ValueOut;
                    return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_CachedValue;
                }
            }
            WasResolved = true;
            return (int)swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue;
        }
    }
}
