// Stand-in of SolidWorks, the add-in's host (SolidWorks.Interop.sldworks.SldWorks). SolidWorks is a CAD
// system that can't run here: this plain stand-in holds the open documents in memory, described by public
// data that the tests and the example fill in, and offers only the members that the add-in calls, plus the
// host's own side: opening a document, the popup menu of a selection and the closing of a page.
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();

    /// <summary>
    /// A popup menu item that an add-in added with AddMenuPopupItem3.
    /// </summary>
    public class PopupItem
    {
        public int DocumentType;
        public int SelectType;
        public string Name;
        public string Callback;
        public string EnableMethod;
        public string Hint;
    }

    public class SldWorks
    {
        public List<ModelDoc2> Documents = new List<ModelDoc2>();
        public List<string> Messages = new List<string>();
        public List<PopupItem> PopupItems = new List<PopupItem>();
        public Dictionary<int, string> StringPreferences = new Dictionary<int, string>();
        public Dictionary<int, bool> Toggles = new Dictionary<int, bool>();
        internal Dictionary<string, AttributeDef> AttributeDefinitions = new Dictionary<string, AttributeDef>();
        private object CallbackTarget;

        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;

        public ModelDoc2 IActiveDoc2 { get; private set; }

        /// <summary>
        /// Opens the document, if it isn't open yet, and makes it the active one, as the user does.
        /// </summary>
        public void Activate(ModelDoc2 Document)
        {
            if (!Documents.Contains(Document))
            {
                Documents.Add(Document);
            }
            Document.App = this;
            IActiveDoc2 = Document;
            ActiveModelDocChangeNotify?.Invoke();
        }

        /// <summary>
        /// The add-in's popup menu for the active document's selection: each item of the selection's type with
        /// the state that its enable method returns (0 disabled, 1 enabled); the hidden ones (4) are left out.
        /// </summary>
        public List<KeyValuePair<string, int>> ShowPopupMenu()
        {
            object Selected = IActiveDoc2.SelectionManager.GetSelectedObject6(1, -1);
            return PopupItems
                .Where(Item => Item.DocumentType == (int)swDocumentTypes_e.swDocPART && IActiveDoc2 is PartDoc && Item.SelectType == SelectionMgr.TypeOf(Selected))
                .Select(Item => new KeyValuePair<string, int>(Item.Name, (int)CallbackTarget.GetType().GetMethod(Item.EnableMethod).Invoke(CallbackTarget, null)))
                .Where(Item => Item.Value != 4)
                .ToList();
        }

        /// <summary>
        /// Runs the callback of the popup item when the menu shows it enabled, as a click does.
        /// </summary>
        public bool RunPopupItem(string Name)
        {
            if (!ShowPopupMenu().Any(Item => Item.Key == Name && Item.Value == 1))
            {
                return false;
            }
            CallbackTarget.GetType().GetMethod(PopupItems.First(Item => Item.Name == Name).Callback).Invoke(CallbackTarget, null);
            return true;
        }

        public int SendMsgToUser2(string Message, int Icon, int Buttons)
        {
            Console.WriteLine(Message);
            Messages.Add(Message);
            return Buttons;
        }

        public AttributeDef DefineAttribute(string Name)
        {
            return new AttributeDef(this, Name);
        }

        public bool SetAddinCallbackInfo2(long Instance, object Target, int Cookie)
        {
            CallbackTarget = Target;
            return Target != null;
        }

        public int AddMenuPopupItem3(int DocumentType, int Cookie, int SelectType, string Name, string Callback, string EnableMethod, string Hint, string Bitmaps)
        {
            if (CallbackTarget?.GetType().GetMethod(Callback) == null || CallbackTarget.GetType().GetMethod(EnableMethod) == null)
            {
                return -1;
            }
            PopupItems.Add(new PopupItem { DocumentType = DocumentType, SelectType = SelectType, Name = Name, Callback = Callback, EnableMethod = EnableMethod, Hint = Hint });
            return PopupItems.Count - 1;
        }

        public object CreatePropertyManagerPage(string Title, int Options, object Handler, ref int Errors)
        {
            Errors = Handler is IPropertyManagerPage2Handler9 ? (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay : -1;
            return Errors == 0 ? new PropertyManagerPage2(this, Title, Options, (IPropertyManagerPage2Handler9)Handler) : null;
        }

        public string GetUserPreferenceStringValue(int Preference)
        {
            return StringPreferences.TryGetValue(Preference, out string Value) ? Value : string.Empty;
        }

        public bool GetUserPreferenceToggle(int Preference)
        {
            return Toggles.TryGetValue(Preference, out bool Value) && Value;
        }

        public void SetUserPreferenceToggle(int Preference, bool Value)
        {
            Toggles[Preference] = Value;
        }

        /// <summary>
        /// Makes a new drawing from a drawing template and makes it active; null when the template doesn't exist.
        /// </summary>
        public object NewDocument(string TemplateName, int PaperSize, double Width, double Height)
        {
            if (!File.Exists(TemplateName))
            {
                return null;
            }
            var Drawing = new DrawingDoc { App = this };
            DrawingTemplate Template = DrawingTemplate.Read(TemplateName);
            Drawing.Extension.CustomPropertyManager[string.Empty].Properties = Template.Properties;
            Drawing.NewSheet3("Sheet1", PaperSize, (int)swDwgTemplates_e.swDwgTemplateCustom, Template.Scale[0], Template.Scale[1], false, TemplateName, Width, Height, string.Empty);
            Activate(Drawing);
            return Drawing;
        }
    }

    /// <summary>
    /// A drawing template file in its plainest form: JSON with the sheet scale, the drawing's custom properties
    /// and the title block's notes.
    /// </summary>
    public class DrawingTemplate
    {
        public double[] Scale { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public string[] Notes { get; set; }

        public static DrawingTemplate Read(string Path)
        {
            return JsonSerializer.Deserialize<DrawingTemplate>(File.ReadAllText(Path));
        }
    }
}
