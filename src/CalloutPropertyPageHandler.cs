using DraftingExtensions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DrawingGenerator
{
    // CA1806: Callback methods should ignore possible exceptions.
    // IDE1006: Allow underscores because the naming convention is derived from the SOLIDWORKS documentation.
    #pragma warning disable CA1806, IDE1006
    public class CalloutPropertyPageHandler : IPropertyManagerPage2Handler9
    {
        // The assignment of the caller to the callee should happen before the first callback.
        #pragma warning disable CS8618
        public Application AddIn;
        #pragma warning restore CS8618

        public Body2 PreviousBody;

        public int CloseReason;

        /// <summary>
        /// Runs after OnClose and relies on the CloseReason stored there. Each failure is reported
        /// at the catch below. Steps already done, such as a deleted view or a new attribute, are
        /// not undone.
        /// </summary>
        public void AfterClose()
        {
            try 
            {
                ModelDoc2 Target = AddIn.App.IActiveDoc2;
                SelectionMgr Selection = (SelectionMgr)Target.SelectionManager;
                int AcceptReason = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Apply;
                int OkayReason = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
                // Any close other than accept or okay throws the selection away. It also clears
                // CalloutUI so the page is not reused, and resumes the suspended selection list.
                if (CloseReason != AcceptReason && CloseReason != OkayReason)
                {
                    AddIn.CalloutUI = null;
                    Selection.ResumeSelectionList2(false);
                    return;
                }
                // A mark of -1 counts selections with any mark. Selection indices are 1-based, so
                // entry i of Tooltips reads object i + 1.
                int Count = Selection.GetSelectedObjectCount2(-1);
                string[] Tooltips = new string[Count];
                for (int i = 0; i < Count; i++)
                {
                    // Every selected object is assumed to be a body. Any other object fails this
                    // cast and ends up at the catch.
                    Body2 SelectedBody = (Body2)(Selection.GetSelectedObject6(i + 1, -1));
                    Tooltips[i] = SelectedBody.Name;
                }
                // The list is resumed only after all body names are read, because reading after
                // resuming could see a different selection.
                Selection.ResumeSelectionList2(false);
                SolidWorks.Interop.sldworks.Attribute? Attribute = AddIn.GetAttribute(PreviousBody);
                if (Attribute is not null)
                {
                    // An attribute whose body is no longer valid is rejected before its stored
                    // view name is trusted.
                    if (Attribute.GetEntityState((int)swAssociatedEntityStates_e.swIsEntityInvalid))
                    {
                        throw new ApplicationDefinedException("DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x1: Entity is invalid.");
                    }
                    Parameter Parameter = (Parameter)Attribute.GetParameter("ViewName");
                    string Name = Parameter.GetStringValue();
                    // Only views carrying the 20-character suffix " (Weld Callout View)" are
                    // deleted, so views the user named are kept. Length > 20 requires a non-empty
                    // prefix. For example, "Boss1 (Weld Callout View)" is deleted, but "Front" is
                    // not.
                    if (Name.Length > 20 && Name[^20..] == " (Weld Callout View)")
                    {
                        // If a view with the stored name cannot be deleted, the method stops
                        // before the attribute is rewritten.
                        if (!Target.DeleteNamedView(Name))
                        {
                            // https://help.solidworks.com/2020/english/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.ModelDoc2~DeleteNamedView.html
                            // Return true to the caller if the named view was deleted from the model.
                            // Return false if a named view of the specified name was not found in the model.
                            throw new ApplicationDefinedException($"DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x2: Failed to delete {Name}.");
                        }
                    }
                }
                else
                {
                    // CreateInstance5 returns null if the attribute instance is not created.
                    // https://help.solidworks.com/2019/english/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.IAttributeDef~CreateInstance5.html
                    Attribute = AddIn.Definition.CreateInstance5(Target, PreviousBody, $"{PreviousBody.Name} (Weld Callout)", default, (int)swInConfigurationOpts_e.swThisConfiguration);
                    // A newly created attribute is checked the same way as an existing one before
                    // any parameters are written to it.
                    if (Attribute.GetEntityState((int)swAssociatedEntityStates_e.swIsEntityInvalid))
                    {
                        throw new ApplicationDefinedException("DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x3: Entity is invalid.");
                    }
                }
                string CurrentViewName = AddIn.GetCurrentViewName(Target);
                // "*Current" means the current view has no name. It is then named after the body
                // with the suffix that the deletion check above recognises. For body "Boss1" the
                // name is "Boss1 (Weld Callout View)".
                if (CurrentViewName == "*Current")
                {
                    CurrentViewName = $"{PreviousBody.Name} (Weld Callout View)";
                    Target.NameView(CurrentViewName);
                }
                Parameter Parameter1, Parameter2;
                Parameter1 = (Parameter)Attribute.GetParameter("ViewName");
                Parameter2 = (Parameter)Attribute.GetParameter("Bodies");
                // Both parameters are written for this configuration only. Each write that returns
                // false stops the method.
                if (!Parameter1.SetStringValue2(CurrentViewName, (int)(swInConfigurationOpts_e.swThisConfiguration), ""))
                {
                    throw new ApplicationDefinedException("DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x4: Failed to set view name on attribute.");
                }
                // The body names are stored as a JSON array in selection order, for example
                // ["Boss1","Cut2"].
                if (!Parameter2.SetStringValue2(JsonSerializer.Serialize(Tooltips), (int)(swInConfigurationOpts_e.swThisConfiguration), ""))
                {
                    throw new ApplicationDefinedException("DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x5: Failed to set bodies' names on attribute.");
                }
                // The rebuild runs only after both parameters have been written.
                Target.EditRebuild3();
            }
            catch (Exception e)
            {
                // The exception is shown to the user and not rethrown, so nothing propagates out
                // of this callback.
                Utility.DisplayMessage(AddIn.App, e, "DrawingGenerator.CalloutPropertyPageHandler.AfterClose error code 0x6");
            }
        }

        /// <summary>
        /// Validates the selection before the page closes. A rejected rule is raised as a
        /// COMException carrying its message.
        /// </summary>
        public void OnClose(int Reason)
        {
            int AcceptReason = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Apply;
            int OkayReason = (int)swPropertyManagerPageCloseReasons_e.swPropertyManagerPageClose_Okay;
            // Stored first, including for cancel-type reasons, so AfterClose can tell whether to
            // apply or discard the page.
            CloseReason = Reason;
            if (CloseReason != AcceptReason &&
                CloseReason != OkayReason)
            {
                return;
            }
            PropertyManagerPageSelectionbox List = AddIn.CalloutBodiesControl;
            // A callout needs at least two bodies. With zero or one item in the box, the loop
            // below is never reached.
            if (List.ItemCount < 2)
            {
                throw new COMException("At least two bodies must be selected.", 1);
            }
            SelectionMgr Selection = (SelectionMgr)AddIn.App.IActiveDoc2.SelectionManager;
            for (int i = 0; i < List.ItemCount; i++)
            {
                // The box returns a selection index, which is passed straight to
                // GetSelectedObject6.
                int ID = List[i];
                Body2 SelectedBody = (Body2)Selection.GetSelectedObject6(ID, -1);
                // Bodies are matched by name, not by object identity. Any selected body whose name
                // equals the starting body's name satisfies the rule.
                if (PreviousBody.Name == SelectedBody.Name)
                {
                    return;   // The selected bodies include the body that the dialog was invoked with.
                }
            }
            // Reached only when no listed body matches the starting body's name.
            throw new COMException("The initially selected body must be included in the weld callout view.", 1);
        }

        // The following methods are dummies. 

        public void AfterActivation() { }

        public int OnActiveXControlCreated(int ID, bool Status)
        {
            // > 0 if the method succeeds, -1 if SOLIDWORKS created a new ActiveX control.
            // https://help.solidworks.com/2024/english/api/docs/api/vbnet/solidworks.interop.swpublished.ipropertymanagerpage2handler.onactivexcontrolcreated.html
            return 1;
        }

        public void OnButtonPress(int ID) { }

        public void OnCheckboxCheck(int ID, bool IsChecked) { }

        public void OnComboboxEditChanged(int ID, string Text) { }

        public void OnComboboxSelectionChanged(int ID, int Item) { }

        public void OnGainedFocus(int ID) { }

        public void OnGroupCheck(int ID, bool IsChecked) { }

        public void OnGroupExpand(int ID, bool IsExpanded) { }

        public bool OnHelp()
        {
            // Return false to allow SOLIDWORKS to processes the help event by looking for a helpstring-related method.
            // https://help.solidworks.com/2024/english/api/docs/api/vbnet/solidworks.interop.swpublished.ipropertymanagerpage2handler.onhelp.html
            return false;
        }

        public bool OnKeystroke(int WParameter, int Message, int LParameter, int ID)
        {
            // WParameter specifies the virtual-key code of the nonsystem key.
            // Message specifies the type of keyboard input.
            // LParameter specifies repeat count, scan code, key-transition, previous key state, and context code.
            // ID specifies the ActiveX control identifier.
            // Return true to consume the event, false to allow SOLIDWORKS to process the event.
            // https://help.solidworks.com/2020/english/api/sldworksapi/SolidWorks.Interop.swpublished~SolidWorks.Interop.swpublished.IPropertyManagerPage2Handler~OnKEystroke.html
            return false;
        }

        public void OnListboxRMBUp(int ID, int XPosition, int YPosition) { }

        public void OnListboxSelectionChanged(int ID, int Item) { }

        public void OnLostFocus(int ID) { }

        public bool OnNextPage()
        {
            // Return true to prevent the user from moving to the next page, and return false to allow.
            // https://help.solidworks.com/2019/english/api/sldworksapi/SolidWorks.Interop.swpublished~SolidWorks.Interop.swpublished.IPropertyManagerPage2Handler8~OnNextPage.html
            return false;
        }

        public void OnNumberboxChanged(int ID, double Value) { }

        public void OnNumberBoxTrackingCompleted(int ID, double Value) { }

        public void OnOptionCheck(int ID) { }

        public void OnPopupMenuItem(int ID) { }

        public void OnPopupMenuItemUpdate(int ID, ref int Value) { }

        public bool OnPreview()
        {
            // Return true to consume the event, false to allow SOLIDWORKS to process the event.
            // https://help.solidworks.com/2024/english/api/docs/api/vbnet/solidworks.interop.swpublished.ipropertymanagerpage2handler.onpreview.html
            return false;
        }

        public bool OnPreviousPage()
        {
            return false;
        }

        public void OnRedo() { }

        public void OnSelectionboxCalloutCreated(int ID) { }

        public void OnSelectionboxCalloutDestroyed(int ID) { }

        public void OnSelectionboxFocusChanged(int ID) { }

        public void OnSelectionboxListChanged(int ID, int Count) { }

        public void OnSliderPositionChanged(int ID, double Value) { }

        public void OnSliderTrackingCompleted(int ID, double Value) { }

        /// <summary>
        /// Returning true keeps every submitted selection in the box. The checks in OnClose
        /// therefore see everything the user picked.
        /// </summary>
        public bool OnSubmitSelection(int ID, object Selection, int SelectionType, ref string Text)
        {
            // https://help.solidworks.com/2020/english/api/sldworksapi/SolidWorks.Interop.swpublished~SolidWorks.Interop.swpublished.IPropertyManagerPage2Handler2~OnSubmitSelection.html
            // Return true to keep the selection in the selection box.
            return true;
        }

        public bool OnTabClicked(int ID)
        {
            return true;
        }

        public void OnTextboxChanged(int ID, string Text)
        {
        }

        public void OnUndo() { }

        public void OnWhatsNew() { }

        public int OnWindowFromHandleControlCreated(int ID, bool Status)
        {
            // > 0 if the method succeeds, -1 if SOLIDWORKS created a new ActiveX control.
            // https://help.solidworks.com/2024/english/api/docs/api/vbnet/solidworks.interop.swpublished.ipropertymanagerpage2handler.onwindowfromhandlecontrolcreated.html
            return 1;
        }

        /// <summary>
        /// The caller passes AddIn here, so it is set before any callback runs.
        /// </summary>
        public CalloutPropertyPageHandler(Application AddIn, Body2 PreviousBody)
        {
            this.AddIn = AddIn;
            this.PreviousBody = PreviousBody;
            // The default of 0 is neither the accept nor the okay reason. If AfterClose ran
            // without OnClose, it would therefore discard the page.
            CloseReason = default;
        }
    }
    #pragma warning restore CA1806, IDE1006
}
