// Stand-in of SolidWorks' property manager pages (SolidWorks.Interop.sldworks): a page with its groups and
// controls, which the host closes as SolidWorks does. SolidWorks can't run here; only the members that the
// add-in calls, plus the host's Close.
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    public class PropertyManagerPage2
    {
        public SldWorks App;
        public string Title;
        public int Options;
        public IPropertyManagerPage2Handler9 Handler;
        public string TitleBitmap;
        public string Message;
        public bool Shown;
        public List<PropertyManagerPageGroup> Groups = new List<PropertyManagerPageGroup>();

        internal PropertyManagerPage2(SldWorks App, string Title, int Options, IPropertyManagerPage2Handler9 Handler)
        {
            this.App = App;
            this.Title = Title;
            this.Options = Options;
            this.Handler = Handler;
        }

        public bool SetTitleBitmap2(string FileName)
        {
            TitleBitmap = FileName;
            return true;
        }

        /// <summary>
        /// This stub ignores Visibility, Expanded and Caption and only stores the text, whereas
        /// SolidWorks uses them to show the message box.
        /// </summary>
        public bool SetMessage3(string Message, int Visibility, int Expanded, string Caption)
        {
            this.Message = Message;
            return true;
        }

        public object AddGroupBox(int Id, string Caption, int Options)
        {
            var Group = new PropertyManagerPageGroup { Page = this, Id = Id, Caption = Caption };
            Groups.Add(Group);
            return Group;
        }

        /// <summary>
        /// In this stub Show2 only sets Shown and always returns Okay; SolidWorks displays the page
        /// in the host.
        /// </summary>
        public int Show2(int Options)
        {
            Shown = true;
            return (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay;
        }

        /// <summary>
        /// Closes the page as the host does on OK (true) or Cancel (false): OnClose with the reason; when it
        /// throws a COMException the page stays open and its message is shown, else AfterClose follows.
        /// </summary>
        public bool Close(bool Okay)
        {
            try
            {
                Handler.OnClose((int)(Okay ? swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay : swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Cancel));
            }
            catch (COMException x)
            {
                App.SendMsgToUser2(x.Message, (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                return false;
            }
            Shown = false;
            Handler.AfterClose();
            return true;
        }
    }

    public class PropertyManagerPageGroup
    {
        public PropertyManagerPage2 Page;
        public int Id;
        public string Caption;
        public List<PropertyManagerPageControl> Controls = new List<PropertyManagerPageControl>();

        public object AddControl2(int Id, short ControlType, string Caption, short LeftAlign, int Options, string Tip)
        {
            PropertyManagerPageControl Control;
            switch ((swPropertyManagerPageControlType_e)ControlType)
            {
                case swPropertyManagerPageControlType_e.swControlType_Textbox:
                    Control = new PropertyManagerPageTextbox();
                    break;
                case swPropertyManagerPageControlType_e.swControlType_Checkbox:
                    Control = new PropertyManagerPageCheckbox();
                    break;
                case swPropertyManagerPageControlType_e.swControlType_Button:
                    Control = new PropertyManagerPageButton();
                    break;
                case swPropertyManagerPageControlType_e.swControlType_Selectionbox:
                    Control = new PropertyManagerPageSelectionbox();
                    break;
                // Every other control type gets a plain control with no members of its own here,
                // where SolidWorks returns that type's own control.
                default:
                    Control = new PropertyManagerPageControl();
                    break;
            }
            Control.Group = this;
            Control.Id = Id;
            Control.Type = ControlType;
            Control.Caption = Caption;
            Controls.Add(Control);
            return Control;
        }
    }

    public class PropertyManagerPageControl
    {
        public PropertyManagerPageGroup Group;
        public int Id;
        public short Type;
        public string Caption;
    }

    public class PropertyManagerPageTextbox : PropertyManagerPageControl
    {
        public string Text = string.Empty;
    }

    public class PropertyManagerPageCheckbox : PropertyManagerPageControl
    {
    }

    public class PropertyManagerPageButton : PropertyManagerPageControl
    {
    }

    /// <summary>
    /// A selection box, which holds the active document's selected objects of its filter's types.
    /// </summary>
    public class PropertyManagerPageSelectionbox : PropertyManagerPageControl
    {
        public int[] Filters = new int[0];
        public bool SingleEntityOnly;
        public bool AllowMultipleSelectOfSameEntity;
        public bool EnableSelectIdenticalComponents;
        public int Height;

        private List<int> SelectionIndices
        {
            get
            {
                List<object> Selected = Group.Page.App.IActiveDoc2.SelectionManager.Selected;
                return Enumerable.Range(1, Selected.Count).Where(Index => Filters.Contains(SelectionMgr.TypeOf(Selected[Index - 1]))).ToList();
            }
        }

        public int ItemCount
        {
            get
            {
                return SelectionIndices.Count;
            }
        }

        /// <summary>
        /// The selection index of the box's item.
        /// </summary>
        public int this[int Index]
        {
            get
            {
                return SelectionIndices[Index];
            }
        }

        public bool SetSelectionFilters(object Filters)
        {
            this.Filters = (int[])Filters;
            return true;
        }
    }
}
