// Stand-in of SolidWorks' features, bodies, attributes and dimensions (SolidWorks.Interop.sldworks). SolidWorks
// can't run here; these plain classes hold the part's data that the tests and the example fill in, with only
// the members that the add-in calls.
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    public class Feature
    {
        public string Name;
        public string TypeName;
        /// <summary>
        /// What GetSpecificFeature2 gives: a BodyFolder, an Attribute, ...
        /// </summary>
        public object Specific;
        public List<Face2> Faces = new List<Face2>();
        public List<DisplayDimension> DisplayDimensions = new List<DisplayDimension>();
        public List<Feature> Parents = new List<Feature>();
        public List<Feature> SubFeatures = new List<Feature>();
        public bool Suppressed;
        private List<Feature> Siblings;

        public CustomPropertyManager CustomPropertyManager { get; set; }

        internal static Feature First(List<Feature> Features)
        {
            Features.ForEach(Feature => Feature.Siblings = Features);
            return Features.FirstOrDefault();
        }

        public string GetTypeName2()
        {
            return TypeName;
        }

        public dynamic GetSpecificFeature2()
        {
            return Specific;
        }

        public object GetFaces()
        {
            return Faces.ToArray<object>();
        }

        // Like the host, no parents give null, not an empty array.
        public object GetParents()
        {
            return Parents.Count == 0 ? null : Parents.ToArray<object>();
        }

        public object GetFirstDisplayDimension()
        {
            return DisplayDimensions.FirstOrDefault();
        }

        public object GetNextDisplayDimension(object Previous)
        {
            return DisplayDimensions.ElementAtOrDefault(DisplayDimensions.IndexOf((DisplayDimension)Previous) + 1);
        }

        public Feature GetFirstSubFeature()
        {
            return First(SubFeatures);
        }

        public Feature GetNextSubFeature()
        {
            return Siblings.ElementAtOrDefault(Siblings.IndexOf(this) + 1);
        }

        public Feature GetNextFeature()
        {
            return GetNextSubFeature();
        }

        /// <summary>
        /// Whether the feature is suppressed in each named configuration.
        /// </summary>
        public bool[] IsSuppressed2(int Options, object ConfigurationNames)
        {
            // Options and the configuration names are ignored in this stub: each name gets the
            // same Suppressed flag, while SolidWorks reports each configuration's own state.
            return ((string[])ConfigurationNames).Select(Name => Suppressed).ToArray();
        }
    }

    public class Body2
    {
        public string Name;
        /// <summary>
        /// The bounding box: the smallest x, y and z, then the largest.
        /// </summary>
        public double[] Box = new double[6];
        public List<Attribute> Attributes = new List<Attribute>();

        internal static double[] BoxOf(IEnumerable<Body2> Bodies)
        {
            return Enumerable.Range(0, 6).Select(i => i < 3 ? Bodies.Min(Body => Body.Box[i]) : Bodies.Max(Body => Body.Box[i])).ToArray();
        }

        public Attribute FindAttribute(AttributeDef Definition, int Index)
        {
            return Attributes.Where(Attribute => Attribute.Definition.Name == Definition.Name).ElementAtOrDefault(Index);
        }
    }

    public class Face2
    {
        public Body2 Body;

        public object GetBody()
        {
            return Body;
        }
    }

    public class Edge
    {
        public Body2 Body;

        public object GetBody()
        {
            return Body;
        }
    }

    public class Vertex
    {
        public List<Face2> Faces = new List<Face2>();

        public object GetAdjacentFaces()
        {
            return Faces.ToArray<object>();
        }
    }

    public class BodyFolder
    {
        public int Type;
        public List<Body2> Bodies = new List<Body2>();

        public object GetBodies()
        {
            return Bodies.ToArray<object>();
        }
    }

    public class SheetMetalFolder
    {
        public Feature Feature;
        public List<Feature> SheetMetals = new List<Feature>();

        public Feature GetFeature()
        {
            return Feature;
        }

        public object GetSheetMetals()
        {
            return SheetMetals.ToArray<object>();
        }
    }

    public class AttributeDef
    {
        public string Name;
        public List<string> Parameters = new List<string>();
        public bool Registered;
        private readonly SldWorks App;

        internal AttributeDef(SldWorks App, string Name)
        {
            this.App = App;
            this.Name = Name;
        }

        public bool AddParameter(string Name, int Type, double DefaultValue, int Options)
        {
            // Type, DefaultValue and Options are ignored in this stub, so every parameter starts
            // as an empty string; SolidWorks creates the parameter with the given type and default
            // value.
            if (Registered || Parameters.Contains(Name))
            {
                return false;
            }
            Parameters.Add(Name);
            return true;
        }

        public bool Register()
        {
            if (Registered || App.AttributeDefinitions.ContainsKey(Name))
            {
                return false;
            }
            App.AttributeDefinitions.Add(Name, this);
            return Registered = true;
        }

        /// <summary>
        /// Makes the attribute on a body of the part, with its "Attribute" feature in the tree; null when it
        /// can't be made.
        /// </summary>
        public Attribute CreateInstance5(ModelDoc2 Document, object Owner, string Name, int Options, int ConfigurationOption)
        {
            // Only a body can own an attribute in this stub, and any other owner gives null;
            // SolidWorks also accepts other entities, such as faces and edges.
            if (!Registered || !(Document is PartDoc Part) || !(Owner is Body2 Body) || Part.FeatureByName(Name) != null)
            {
                return null;
            }
            var Attribute = new Attribute { Definition = this, Body = Body, Part = Part, Parameters = Parameters.ToDictionary(Parameter => Parameter, Parameter => new Parameter()) };
            Attribute.Feature = new Feature { Name = Name, TypeName = "Attribute", Specific = Attribute };
            Body.Attributes.Add(Attribute);
            Part.Features.Add(Attribute.Feature);
            return Attribute;
        }
    }

    public class Attribute
    {
        public AttributeDef Definition;
        public Body2 Body;
        public PartDoc Part;
        public Feature Feature;
        public Dictionary<string, Parameter> Parameters;
        /// <summary>
        /// Whether the entity that the attribute is on is no longer valid.
        /// </summary>
        public bool Invalid;

        public string GetName()
        {
            return Feature.Name;
        }

        public Parameter GetParameter(string Name)
        {
            return Parameters.TryGetValue(Name, out Parameter Parameter) ? Parameter : null;
        }

        public bool GetEntityState(int State)
        {
            return State == 0 && Invalid;
        }

        /// <summary>
        /// Deletes the attribute and its feature, without the notifications of a user's delete.
        /// </summary>
        public bool Delete(bool RecordInHistory)
        {
            Body.Attributes.Remove(this);
            return Part.Features.Remove(Feature);
        }
    }

    public class Parameter
    {
        public string Value = string.Empty;

        public string GetStringValue()
        {
            return Value;
        }

        public bool SetStringValue2(string Value, int ConfigurationOption, string ConfigurationName)
        {
            // The configuration arguments are ignored and the call always succeeds, so every
            // configuration shares one value; SolidWorks can set the value for a single
            // configuration.
            this.Value = Value;
            return true;
        }
    }

    public class DisplayDimension
    {
        public bool MarkedForDrawing = true;
        public int Type2;
        public Dimension Dimension;
        public Annotation Annotation;

        public Dimension GetDimension2(int Index)
        {
            return Dimension;
        }

        public object GetAnnotation()
        {
            return Annotation;
        }
    }

    public class Dimension
    {
        public string FullName;
    }

    public class Annotation
    {
        public AnnotationView AnnotationView;
        public object[] AttachedEntities;
        public int[] AttachedEntityTypes;
        /// <summary>
        /// The drawing view that a drawing's dimension is in.
        /// </summary>
        public View View;

        public object GetAttachedEntities3()
        {
            return AttachedEntities;
        }

        public object GetAttachedEntityTypes()
        {
            return AttachedEntityTypes;
        }

        public bool Select3(bool Append, object Data)
        {
            return View.Sheet.Drawing.SelectionManager.Select(this, Append);
        }
    }

    /// <summary>
    /// An annotation view of the part's Annotations folder, which is also a feature with a name.
    /// </summary>
    public class AnnotationView : Feature
    {
        public double[] Rotation;
        public bool UnassignedView;
        public bool FlatPatternView;

        public object GetViewRotation()
        {
            return Rotation;
        }
    }
}
