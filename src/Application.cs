/*
 * Hosts a SolidWorks add-in that writes its own registry key on COM registration. On connect it
 * defines a weld-callout attribute, wires three part-document context-menu items to its public
 * methods by name, and connects a license. Generate Drawing, offered on solid-body folders that
 * hold a cut-list folder, opens a property page of template paths, property references and view
 * options, and hands the page's handler the model path. Set Weld Callout View opens a
 * body-selection page for a right-clicked body, first restoring any bodies and named view already
 * stored in that body's attribute, while Delete Weld Callout View removes the attribute and its
 * named view. BeforeDelete and AfterDelete share a dictionary so a feature's named view can still
 * be removed after the feature is gone, and GetCurrentViewName matches the current orientation
 * against rounded rotation matrices of the model's views.
 */
using DraftingExtensions;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Attribute = SolidWorks.Interop.sldworks.Attribute;

namespace DrawingGenerator
{
	[ComVisible(true)]
	[Guid("4C244917-E27D-4EF2-B0AD-9246B2C578EE")]
	public partial class Application : ISwAddin
	{
		/// <summary>
		/// The threshold for rotation matrix values. Values lower than the threshold are considered to be zero.
		/// </summary>
		public static double Threshold = 1e-10;

		/// <summary>
		/// Add-in DLL registration saved into HKEY_LOCAL_MACHINE\SOFTWARE\SolidWorks\AddIns\{GUID}.
		/// </summary>
		/// <param name="t">Type object of the add-in class.</param>
		[ComRegisterFunction()]
		static void ComRegister(Type t)
		{
			// The "b" Guid format wraps the GUID in braces, giving a key such as
			// SOFTWARE\SolidWorks\AddIns\{4c244917-...}. The key is created under
			// HKEY_LOCAL_MACHINE, so registration needs rights to write there.
			try
			{
				// Initialize add-in registry sub-key
				string Root = string.Format("SOFTWARE\\SolidWorks\\AddIns\\{0:b}", t.GUID);
				using RegistryKey AddIn = Registry.LocalMachine.CreateSubKey(Root);

				// Set SolidWorks.Interop.swpublished.ISwAddin.ConnectToSW to True on load (1)
				AddIn.SetValue(null, 1);

				// Set metadata
				AddIn.SetValue("Title", "Drawing Generator");
				AddIn.SetValue("Description", "An add-in for generating drawings for parts.");
			}
			catch
			{
				// Failures are only written to the console and not rethrown, so COM registration
				// of the assembly still completes even when the SolidWorks key could not be
				// written.
				Console.WriteLine("DrawingGenerator.Application.ComRegister error code 0x1: Failed to register add-in.");
			}
		}

		/// <summary>
		/// Add-in DLL unregistration causing HKEY_LOCAL_MACHINE\SOFTWARE\SolidWorks\AddIns\{GUID} to be removed.
		/// </summary>
		/// <param name="t">Type object of the add-in class.</param>
		[ComUnregisterFunction()]
		static void ComUnregister(Type t)
		{
			try
			{
				// Remove add-in registry sub-key
				string Root = string.Format("SOFTWARE\\SolidWorks\\AddIns\\{0:b}", t.GUID);
				// DeleteSubKeyTree throws when the key does not exist, so unregistering twice
				// lands in the catch below rather than failing the unregistration.
				Registry.LocalMachine.DeleteSubKeyTree(Root);
			}
			catch
			{
				Console.WriteLine("DrawingGenerator.Application.ComUnregister error code 0x1: Failed to unregister add-in.");
			}
		}

		/// <summary>
		/// Adds one control to a group box and returns it. LabelResourceID is only used for control
		/// types other than buttons and checkboxes, which is why callers pass 0 for those.
		/// </summary>
		public PropertyManagerPageControl AddControl(PropertyManagerPageGroup GroupBox, int LabelResourceID, int ElementResourceID, short ControlType, string Caption)
		{
			// Buttons and checkboxes draw their own caption, so they get the caption directly.
			// Every other type, such as a textbox, gets a separate label control placed above it.
			if (ControlType != (short)swPropertyManagerPageControlType_e.swControlType_Button && ControlType != (short)swPropertyManagerPageControlType_e.swControlType_Checkbox)
			{
				GroupBox.AddControl2(LabelResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Label, Caption, (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, (int)(swAddControlOptions_e.swControlOptions_Enabled | swAddControlOptions_e.swControlOptions_Visible), string.Empty);
				// The caption has already been shown by the label, so the element itself is added
				// with an empty caption to avoid showing the text twice.
				Caption = string.Empty;
			}
			return (PropertyManagerPageControl)GroupBox.AddControl2(ElementResourceID, ControlType, Caption, (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, (int)(swAddControlOptions_e.swControlOptions_Enabled | swAddControlOptions_e.swControlOptions_Visible), string.Empty);
		}

		/// <summary>
		/// Second half of a delete pair with BeforeDelete. BeforeDelete records the view name while
		/// the attribute feature still exists, and this method removes that named view once the
		/// feature is gone. Items that BeforeDelete did not record are ignored.
		/// </summary>
		public int AfterDelete(int EntityType, string ItemName)
		{
			try
			{
				if (_WeldCalloutViews.ContainsKey(ItemName))
				{
					// The view name comes from the dictionary because the attribute that held it
					// has already been deleted at this point.
					if (!App.IActiveDoc2.DeleteNamedView(_WeldCalloutViews[ItemName]))
					{
						throw new ApplicationDefinedException(string.Concat("DrawingGenerator.Application.AfterDelete error code 0x1: Failed to delete ", _WeldCalloutViews[ItemName], "."));
					}
					// The entry is removed only after the named view was deleted. If deletion
					// fails, the exception skips this line and the entry stays recorded.
					_WeldCalloutViews.Remove(ItemName);
				}
				// Both paths return 0, so errors are reported to the user but never passed back as
				// a non-zero result.
				return 0;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.AfterDelete error code 0x2");
				return 0;
			}
		}

		/// <summary>
		/// Runs before a feature is deleted. It remembers the weld callout view name of an
		/// attribute feature, because the attribute's parameters cannot be read once the feature is
		/// gone.
		/// </summary>
		public int BeforeDelete(int EntityType, string ItemName)
		{
			try
			{
				if ((swNotifyEntityType_e)EntityType == swNotifyEntityType_e.swNotifyFeature)
				{
					// The active document is cast to a part, so a delete notification from any
					// other document type ends in the catch and shows a message.
					PartDoc partDoc = (PartDoc)App.IActiveDoc2;
					Feature feature = partDoc.FeatureByName(ItemName);
					if (feature.GetTypeName2() == "Attribute")
					{
						Attribute attribute = feature.GetSpecificFeature2();
						string viewName = attribute.GetParameter("ViewName").GetStringValue();
						// The suffix " (Weld Callout View)" is exactly 20 characters. Length > 20
						// therefore demands at least one character before it; for example, a
						// 25-character name "Body1 (Weld Callout View)" passes. The ContainsKey
						// check stops a repeated notification for the same feature from throwing
						// on a duplicate Add.
						if (viewName.Length > 20 && viewName.Substring(viewName.Length - 20) == " (Weld Callout View)" && !_WeldCalloutViews.ContainsKey(ItemName))
						{
							_WeldCalloutViews.Add(ItemName, viewName);
						}
					}
				}
				return 0;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.BeforeDelete error code 0x1");
				return 0;
			}
		}

		/// <summary>
		/// Enable callback for the Delete Weld Callout View menu item, named in ConnectToSW. In the
		/// SolidWorks menu-state convention, 1 enables the item, 0 greys it out and 4 hides it.
		/// </summary>
		public int IsValidForDeletion()
		{
			try
			{
				SelectionMgr selectionManager = App.IActiveDoc2.SelectionManager;
				// Any selection other than exactly one object hides the item; 0 selected and 2
				// selected both return 4.
				if (selectionManager.GetSelectedObjectCount2(-1) != 1)
				{
					return 4;
				}
				// Without a connected license the item is still shown but disabled, and this check
				// comes before the attribute lookup, so no lookup happens when unlicensed.
				if (!LicenseInstance.IsConnected())
				{
					return 0;
				}
				Body2 body = selectionManager.GetSelectedObject6(1, -1);
				// The item is enabled only for a body that already carries a weld callout
				// attribute. DeleteWeldCalloutView depends on this, since it reads the attribute
				// without a null check.
				if (GetAttribute(body) == null)
				{
					return 0;
				}
				return 1;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.IsValidForDeletion error code 0x1");
				// Errors hide the item, the same result as a wrong selection count.
				return 4;
			}
		}

		/// <summary>
		/// Enable callback for Set Weld Callout View. It uses the same 4/0/1 states as
		/// IsValidForDeletion, but does not require an existing attribute, so any single body can
		/// get a new view.
		/// </summary>
		public int PreventMultipleSelection()
		{
			try
			{
				SelectionMgr selectionManager = App.IActiveDoc2.SelectionManager;
				if (selectionManager.GetSelectedObjectCount2(-1) != 1)
				{
					return 4;
				}
				if (!LicenseInstance.IsConnected())
				{
					return 0;
				}
				return 1;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.PreventMultipleSelection error code 0x1");
				return 4;
			}
		}

		/// <summary>
		/// Enable callback for Generate Drawing. The item is shown only when exactly one selected
		/// item is a solid-body folder. It is enabled only when the license is connected and that
		/// folder directly contains a cut-list folder.
		/// </summary>
		public int IsValidSolidBodyFolder()
		{
			try
			{
				SelectionMgr selectionManager = App.IActiveDoc2.SelectionManager;
				if (selectionManager.GetSelectedObjectCount2(-1) != 1)
				{
					return 4;
				}
				Feature feature = selectionManager.GetSelectedObject6(1, -1);
				// A selected feature that is not a body folder fails this cast or the Type read,
				// and the catch then hides the item.
				BodyFolder bodyFolder = feature.GetSpecificFeature2();
				if (bodyFolder.Type != (int)swBodyFolderTypes_e.swSolidBodyFolder)
				{
					return 4;
				}
				if (!LicenseInstance.IsConnected())
				{
					return 0;
				}
				// Only direct sub-features are walked; a cut-list folder nested deeper is not
				// found, and the result is 0.
				for(Feature subFolder = feature.GetFirstSubFeature(); subFolder != null; subFolder = subFolder.GetNextSubFeature())
				{
					if(subFolder.GetTypeName2() == "CutListFolder")
                    {
						return 1;
                    }
				}
				return 0;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.IsValidSolidBodyFolder error code 0x1");
				return 4;
			}
		}

		/// <summary>
		/// Opens the Drawing Generator property page for the active model. The real work happens in
		/// GeneratorPropertyPageHandler once the user confirms.
		/// </summary>
		public void GenerateDrawing()
		{
			try
			{
				string path = App.IActiveDoc2.GetPathName();
				// An unsaved model has no path, and the handler is built with this path, so the
				// page is not opened at all in that case.
				if (string.IsNullOrEmpty(path))
				{
					App.SendMsgToUser2("Failed to get the current model file name. Please save the model file if it hasn't yet been saved.", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
					return;
				}
				// The user's default drawing and BOM templates are read again on every invocation,
				// so changes to the SolidWorks options since the last run are picked up.
				DrawingTemplate = App.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swFileTemplateDrawing);
				CutListTemplate = App.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swBomTemplate);
				int pageError = 0;
				GeneratorUI = (PropertyManagerPage2)App.CreatePropertyManagerPage("Drawing Generator", (int)(swPropertyManagerPageOptions_e.swPropertyManagerPageOption_OkayButton | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_CancelButton | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_LockedPage | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_PushpinButton), new GeneratorPropertyPageHandler(this, path), ref pageError);
				// CreatePropertyManagerPage reports failure through the ref pageError argument
				// rather than through its return value, which is why the status is checked here.
				if (pageError != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.DrawingGenerator error code 0x1: Failed to create property manager page.");
				}
				string subPath = "\\Drafting Extensions\\SolidWorks\\Drawing Generator\\";
				string rootPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subPath);
				// The bitmap is loaded from the shared ProgramData folder, the same folder
				// ConnectToSW uses for License.json.
				GeneratorUI.SetTitleBitmap2(string.Concat(rootPath, "Drawing.bmp"));
				// The group boxes appear on the page in the order they are added, and each control
				// goes into the most recently assigned group box variable.
				PropertyManagerPageGroup propertyManagerPageGroup = (PropertyManagerPageGroup)GeneratorUI.AddGroupBox(TemplatePathsResourceID, "Template Paths", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                DrawingTemplateControl = (PropertyManagerPageTextbox)AddControl(propertyManagerPageGroup, DrawingTemplateLabelResourceID, DrawingTemplateResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Textbox, "Drawing template");
                DrawingTemplateBrowseControl = (PropertyManagerPageButton)AddControl(propertyManagerPageGroup, 0, DrawingTemplateBrowseResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Button, "Browse...");
                CutListTemplateControl = (PropertyManagerPageTextbox)AddControl(propertyManagerPageGroup, CutListTemplateLabelResourceID, CutListTemplateResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Textbox, "Cut list template");
				CutListTemplateBrowseControl = (PropertyManagerPageButton)AddControl(propertyManagerPageGroup, 0, CutListTemplateBrowseResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Button, "Browse...");
				propertyManagerPageGroup = (PropertyManagerPageGroup)GeneratorUI.AddGroupBox(PropertyReferenceReplacementsResourceID, "Cut List Property Replacements For Model Property References", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                // These captions are the literal sheet-property references being replaced, shown
                // as labels above the textboxes where the replacement cut-list property is typed.
                PartNumberPropertyControl = (PropertyManagerPageTextbox)AddControl(propertyManagerPageGroup, PartNumberPropertyLabelResourceID, PartNumberPropertyResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Textbox, "$PRPSHEET:\"Part Number\"");
				TitlePropertyControl = (PropertyManagerPageTextbox)AddControl(propertyManagerPageGroup, TitlePropertyLabelResourceID, TitlePropertyResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Textbox, "$PRPSHEET:\"Title\"");
                MaterialPropertyControl = (PropertyManagerPageTextbox)AddControl(propertyManagerPageGroup, MaterialPropertyLabelResourceID, MaterialPropertyResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Textbox, "$PRPSHEET:\"Material\"");
				propertyManagerPageGroup = (PropertyManagerPageGroup)GeneratorUI.AddGroupBox(DisplayViewsAsShadedResourceID, "Display Views As Shaded", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                ShowEdgesControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, ShowEdgesResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Show edges");
                NonIsometricViewsControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, NonIsometricViewsResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Non-isometric views");
                IsometricViewsControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, IsometricViewsResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Isometric views");
				WeldCalloutViewsControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, WeldCalloutViewsResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Weld callout views");
				propertyManagerPageGroup = (PropertyManagerPageGroup)GeneratorUI.AddGroupBox(ViewRenderQualityResourceID, "View Render Quality", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                UsePrecisionQualityControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, UsePrecisionQualityResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Use precision quality");
				propertyManagerPageGroup = (PropertyManagerPageGroup)GeneratorUI.AddGroupBox(ProjectionMethodResourceID, "Projection Method", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
                UseFirstAngleProjectionControl = (PropertyManagerPageCheckbox)AddControl(propertyManagerPageGroup, 0, UseFirstAngleProjectionResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Checkbox, "Use 1st angle projection");
				// Show2 returns a status code instead of throwing, so a failed display is turned
				// into an exception and reported by the catch.
				if (GeneratorUI.Show2(0) != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.GenerateDrawing error code 0x2: Failed to show property manager page.");
				}
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.GenerateDrawing error code 0x3");
			}
		}

		public Attribute GetAttribute(Body2 BodyReference)
		{
			int i = 0;
			Attribute attribute = BodyReference.FindAttribute(Definition, i);
			// Probes attribute indices from 0 and does not stop at the first empty slot, so gaps
			// up to index 299 are skipped. The first attribute whose entity is not invalid is
			// returned. If none qualifies, the last lookup's result (null once the indices run
			// out) is returned.
			while (attribute != null || i < 300)
			{
				i++;
				if (attribute != null && !attribute.GetEntityState((int)swAssociatedEntityStates_e.swIsEntityInvalid))
				{
					return attribute;
				}
				attribute = BodyReference.FindAttribute(Definition, i);
			}
			return attribute;
		}

		/// <summary>
		/// Rebuilds Matrices from scratch on every call, pairing each model view name with its
		/// rotation after RoundToZero. Views named "*Normal To" and the temporary view made by
		/// GetCurrentViewName are left out.
		/// </summary>
		public void GetRotationMatrices(ModelDoc2 Document)
		{
			string[] modelViewNames = Document.GetModelViewNames();
			Matrices = new List<KeyValuePair<string, double[]>>();
			for (int i = 0; i < modelViewNames.Length; i++)
			{
				if (modelViewNames[i] != "*Normal To" && modelViewNames[i] != "Weld Callout Current Rotation View")
				{
					// Standard views are read through GetStandardViewRotation using their position
					// in StandardViewNames plus one. For example, "*Top" sits at index 4 and is
					// read as view 5. Any other name is treated as a user-named view.
					int index = Array.IndexOf(StandardViewNames, modelViewNames[i]);
					if (index == -1)
					{
						Matrices.Add(new KeyValuePair<string, double[]>(modelViewNames[i], RoundToZero(Document.Extension.GetNamedViewRotation(modelViewNames[i]))));
					}
					else
					{
						Matrices.Add(new KeyValuePair<string, double[]>(modelViewNames[i], RoundToZero(Document.GetStandardViewRotation(index + 1))));
					}
				}
			}
		}

		public string GetCurrentViewName(ModelDoc2 Document)
		{
			// Saves the current orientation as a temporary named view, because the rotation is
			// read through the named-view call. GetRotationMatrices skips this name, otherwise the
			// temporary view would always match itself.
			Document.NameView("Weld Callout Current Rotation View");
			double[] currentRotation = RoundToZero(Document.Extension.GetNamedViewRotation("Weld Callout Current Rotation View"));
			GetRotationMatrices(Document);
			// Matrices keeps the order returned by GetModelViewNames, so when two views share a
			// rotation, the one listed first is returned.
			foreach (KeyValuePair<string, double[]> keyValuePair in Matrices)
			{
				// Both rotations are rounded to zero, then matched by element-by-element exact
				// equality. Anything that differs in any entry falls through to "*Current".
				if (new ReadOnlySpan<double>(keyValuePair.Value).SequenceEqual(currentRotation))
				{
					// The temporary view is removed on both the match path and the no-match path,
					// so it never outlives the call unless deletion fails and throws.
					if (!Document.DeleteNamedView("Weld Callout Current Rotation View"))
					{
						throw new ApplicationDefinedException("DrawingGenerator.Application.GetCurrentViewName error code 0x1: Failed to delete weld callout current rotation view.");
					}
					return keyValuePair.Key;
				}
			}
			if (!Document.DeleteNamedView("Weld Callout Current Rotation View"))
			{
				throw new ApplicationDefinedException("DrawingGenerator.Application.GetCurrentViewName error code 0x2: Failed to delete weld callout current rotation view.");
			}
			return "*Current";
		}

		/// <summary>
		/// Deletes the weld callout attribute of the single selected body, then removes the body's
		/// named view when the stored name carries the weld callout suffix.
		/// </summary>
		public void DeleteWeldCalloutView()
		{
			try
			{
				ModelDoc2 modelDoc = App.IActiveDoc2;
				SelectionMgr selectionManager = modelDoc.SelectionManager;
				Attribute attribute = GetAttribute(selectionManager.GetSelectedObject6(1, -1));
				// The view name is read before attribute.Delete because it is stored on the
				// attribute itself.
				string viewName = attribute.GetParameter("ViewName").GetStringValue();
				if (attribute.GetEntityState((int)swAssociatedEntityStates_e.swIsEntityInvalid))
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.DeleteWeldCalloutView error code 0x1: Entity is invalid.");
				}
				if (!attribute.Delete(true))
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.DeleteWeldCalloutView error code 0x2: Failed to delete weld callout view.");
				}
				// The && chain means DeleteNamedView runs only for names longer than 20 characters
				// ending in " (Weld Callout View)". Names without the suffix leave the named view
				// in place without error.
				if (viewName.Length > 20 && viewName[^20..] == " (Weld Callout View)" && !modelDoc.DeleteNamedView(viewName))
				{
					throw new ApplicationDefinedException(string.Concat("DrawingGenerator.Application.DeleteWeldCalloutView error code 0x3: Failed to delete ", viewName, "."));
				}
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.DeleteWeldCalloutView error code 0x4");
			}
		}

		/// <summary>
		/// Prepares a body-selection page for the right-clicked body. When the body already has a
		/// weld callout, its stored bodies are reselected and its saved view is shown first.
		/// </summary>
		public void SetWeldCalloutView()
		{
			try
			{
				ModelDoc2 modelDoc = App.IActiveDoc2;
				ModelDocExtension modelDocExtension = modelDoc.Extension;
				SelectionMgr selectionManager = modelDoc.SelectionManager;
				Body2 body = selectionManager.GetSelectedObject6(1, -1);
				Attribute attribute = GetAttribute(body);
				// The selection list is suspended before the scripted selections below. The
				// suppressed-feature early return resumes it with false before leaving.
				selectionManager.SuspendSelectionList();
				if (attribute != null)
				{
					if (attribute.GetEntityState((int)swAssociatedEntityStates_e.swIsEntityInvalid))
					{
						throw new ApplicationDefinedException("DrawingGenerator.Application.SetWeldCalloutView error code 0x1: Entity is invalid.");
					}
					Feature feature = ((PartDoc)modelDoc).FeatureByName(attribute.GetName());
					string[] configNames = new string[] { modelDoc.ConfigurationManager.ActiveConfiguration.Name };
					// IsSuppressed2 returns one flag per configuration name passed in; only the
					// active configuration is passed, so [0] is its state.
					if (feature.IsSuppressed2((int)swInConfigurationOpts_e.swThisConfiguration, configNames)[0])
					{
						App.SendMsgToUser2("The associated weld callout feature is suppressed. Please unsuppress it before editing the weld callout view.", (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
						selectionManager.ResumeSelectionList2(false);
						return;
					}
					string viewName = attribute.GetParameter("ViewName").GetStringValue();
					string bodies = attribute.GetParameter("Bodies").GetStringValue();
					// "Bodies" holds a JSON array of body names, for example ["A","B"]. Each name
					// is selected with append set to true so the selections accumulate, and one
					// failed selection aborts the whole setup.
					foreach (string bodyName in JsonSerializer.Deserialize<string[]>(bodies))
					{
						if (!modelDocExtension.SelectByID2(bodyName, "SOLIDBODY", 0.0, 0.0, 0.0, true, 0, null, 0))
						{
							throw new ApplicationDefinedException(string.Concat("DrawingGenerator.Application.SetWeldCalloutView error code 0x2: Failed to select ", bodyName, "."));
						}
					}
					// The stored named view is shown so the model returns to the orientation saved
					// for this callout.
					modelDoc.ShowNamedView2(viewName, -1);
				}
				else if (!modelDocExtension.SelectByID2(body.Name, "SOLIDBODY", 0.0, 0.0, 0.0, false, 0, null, 0))
				{
					throw new ApplicationDefinedException(string.Concat("DrawingGenerator.Application.SetWeldCalloutView error code 0x3: Failed to select ", body.Name, "."));
				}
				int pageError = 0;
				// The handler receives the right-clicked body. The page message asks the user to
				// keep that body in the selection.
				CalloutUI = (PropertyManagerPage2)App.CreatePropertyManagerPage("Weld Callout View Bodies", (int)(swPropertyManagerPageOptions_e.swPropertyManagerPageOption_OkayButton | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_CancelButton | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_LockedPage | swPropertyManagerPageOptions_e.swPropertyManagerPageOption_PushpinButton), new CalloutPropertyPageHandler(this, body), ref pageError);
				if (pageError != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.SetWeldCalloutView error code 0x4: Failed to create property manager page.");
				}
				string subPath = "\\Drafting Extensions\\SolidWorks\\Drawing Generator\\";
				string rootPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subPath);
				CalloutUI.SetTitleBitmap2(string.Concat(rootPath, "SelectBodies.bmp"));
				CalloutUI.SetMessage3("Select two or more bodies to include in the weld callout view. The initially selected body must be included in the weld callout view.", (int)swPropertyManagerPageMessageVisibility.swMessageBoxVisible, (int)swPropertyManagerPageMessageExpanded.swMessageBoxExpand, string.Empty);
				PropertyManagerPageGroup propertyManagerPageGroup = (PropertyManagerPageGroup)CalloutUI.AddGroupBox(ScopeResourceID, "Scope", (int)(swAddGroupBoxOptions_e.swGroupBoxOptions_Expanded | swAddGroupBoxOptions_e.swGroupBoxOptions_Visible));
				CalloutBodiesControl = (PropertyManagerPageSelectionbox)propertyManagerPageGroup.AddControl2(CalloutBodiesResourceID, (short)swPropertyManagerPageControlType_e.swControlType_Selectionbox, string.Empty, (short)swPropertyManagerPageControlLeftAlign_e.swControlAlign_LeftEdge, (int)(swAddControlOptions_e.swControlOptions_Enabled | swAddControlOptions_e.swControlOptions_Visible), string.Empty);
				// The filter limits the selection box to solid bodies. Multiple bodies are
				// allowed, but the same body cannot be picked twice.
				CalloutBodiesControl.SetSelectionFilters(new int[] { (int)swSelectType_e.swSelSOLIDBODIES });
				CalloutBodiesControl.SingleEntityOnly = false;
				CalloutBodiesControl.AllowMultipleSelectOfSameEntity = false;
				CalloutBodiesControl.EnableSelectIdenticalComponents = false;
				CalloutBodiesControl.Height = 50;
				if (CalloutUI.Show2(0) != (int)swPropertyManagerPageStatus_e.swPropertyManagerPage_Okay)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.SetWeldCalloutView error code 0x5: Failed to show property manager page.");
				}
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.SetWeldCalloutView error code 0x6");
			}
		}

		/// <summary>
		/// Changes the array in place and returns the same array, so callers' copies are changed as
		/// well. Entries whose magnitude is at most Threshold become 0; for example, 3e-17 and
		/// -1e-10 both become 0.0, while 2e-10 is kept.
		/// </summary>
		public double[] RoundToZero(double[] Data)
		{
			for (int i = 0; i < Data.Length; i++)
			{
				if (Math.Abs(Data[i]) <= Threshold)
				{
					Data[i] = 0.0;
				}
			}
			return Data;
		}

		/// <summary>
		/// Entry point called by SolidWorks when the add-in loads. Each step throws on failure, and
		/// the catch returns false; steps that already succeeded are not undone.
		/// </summary>
		public bool ConnectToSW(object Handle, int Cookie)
		{
			try
			{
				App = (SldWorks)Handle;
				_Cookie = Cookie;
				_WeldCalloutViews = new Dictionary<string, string>();
				// The attribute definition must be registered before any GetAttribute lookup,
				// because FindAttribute searches by this definition.
				Definition = App.DefineAttribute("WeldCalloutView");
				if (!Definition.AddParameter("ViewName", (int)swParamType_e.swParamTypeString, 0.0, 0))
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x1: Failed to set attribute parameter.");
				}
				if (!Definition.AddParameter("Bodies", (int)swParamType_e.swParamTypeString, 0.0, 0))
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x2: Failed to set attribute parameter.");
				}
				if (!Definition.Register())
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x3: Failed to register attribute definition.");
				}
				// The callback object must be registered before the menu items, because SolidWorks
				// calls the method names passed below, such as "GenerateDrawing" and
				// "IsValidSolidBodyFolder", on this object.
				if (!App.SetAddinCallbackInfo2(0L, this, _Cookie))
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x4: Failed to set add-in callback.");
				}
				// Each item names a command method and an enable method. The enable method decides
				// whether the item is hidden, disabled or enabled, using the values returned by
				// IsValidSolidBodyFolder, PreventMultipleSelection and IsValidForDeletion.
				if (App.AddMenuPopupItem3((int)swDocumentTypes_e.swDocPART, _Cookie, (int)swSelectType_e.swSelBODYFOLDER, "Generate Drawing", "GenerateDrawing", "IsValidSolidBodyFolder", "Generates a drawing containing sheets for all contained bodies and any weld callout views.", null) == -1)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x5: Failed to add menu item.");
				}
				if (App.AddMenuPopupItem3((int)swDocumentTypes_e.swDocPART, _Cookie, (int)swSelectType_e.swSelSOLIDBODIES, "Set Weld Callout View", "SetWeldCalloutView", "PreventMultipleSelection", "Sets the weld callout view for this body.", null) == -1)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x6: Failed to add menu item.");
				}
				if (App.AddMenuPopupItem3((int)swDocumentTypes_e.swDocPART, _Cookie, (int)swSelectType_e.swSelSOLIDBODIES, "Delete Weld Callout View", "DeleteWeldCalloutView", "IsValidForDeletion", "Deletes the weld callout view for this body.", null) == -1)
				{
					throw new ApplicationDefinedException("DrawingGenerator.Application.ConnectToSW error code 0x7: Failed to add menu item.");
				}
				// The handler is attached before the license connects. All three enable callbacks
				// query LicenseInstance, so until Connect succeeds the items show as disabled.
				App.ActiveModelDocChangeNotify += ActiveModelDocChange;
				string subPath = "\\Drafting Extensions\\SolidWorks\\Drawing Generator\\";
				string rootPath = string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), subPath);
				LicenseInstance = new License(App, "DrawingGenerator", "solidworks_drawing_generator", string.Concat(rootPath, "License.json"));
				LicenseInstance.Connect();
				return true;
			}
			catch (Exception x)
			{
				Utility.DisplayMessage(App, x, "DrawingGenerator.Application.ConnectToSW error code 0x8");
				return false;
			}
		}

		/// <summary>
		/// Called when the add-in unloads, and it always reports success. The license disconnect
		/// runs as a task but is waited on, so unloading blocks until it finishes.
		/// </summary>
		public bool DisconnectFromSW()
		{
			if (LicenseInstance.IsConnected())
			{
				Task task = Task.Factory.StartNew(() =>
				{
					return LicenseInstance.Disconnect();
				});
				task.Wait();
			}
			// Forces a collection after the disconnect so that wrappers no longer referenced can
			// be finalized before the add-in unloads.
			GC.Collect();
			return true;
		}

		/// <summary>
		/// Maps an attribute feature name to its weld callout view name. BeforeDelete fills it and
		/// AfterDelete drains it, and it is created fresh on each connect.
		/// </summary>
		private Dictionary<string, string> _WeldCalloutViews;
		/// <summary>
		/// The add-in cookie from ConnectToSW, needed for the callback registration and for every
		/// menu item added.
		/// </summary>
		private int _Cookie;
		public SldWorks App;
		public PropertyManagerPage2 GeneratorUI;
		/// <summary>
		/// Resource IDs identify each group box and control on the two property pages. Controls
		/// with a separate label use a second ID for that label.
		/// </summary>
		public int TemplatePathsResourceID = 158954029;
		public string DrawingTemplate;
		public int DrawingTemplateLabelResourceID = 12997665;
		public int DrawingTemplateResourceID = 13153637;
		public PropertyManagerPageTextbox DrawingTemplateControl;
		public int DrawingTemplateBrowseResourceID = 158926085;
		public PropertyManagerPageButton DrawingTemplateBrowseControl;
		public string CutListTemplate;
		public int CutListTemplateLabelResourceID = 157654618;
		public int CutListTemplateResourceID = 61057092;
		public PropertyManagerPageTextbox CutListTemplateControl;
		public int CutListTemplateBrowseResourceID = 87039952;
		public PropertyManagerPageButton CutListTemplateBrowseControl;
		public int PropertyReferenceReplacementsResourceID = 78178073;
		public string PartNumberProperty;
		public int PartNumberPropertyLabelResourceID = 106395456;
		public int PartNumberPropertyResourceID = 111846464;
		public PropertyManagerPageTextbox PartNumberPropertyControl;
		public string TitleProperty;
		public int TitlePropertyLabelResourceID = 108889365;
		public int TitlePropertyResourceID = 253618409;
		public PropertyManagerPageTextbox TitlePropertyControl;
		public string MaterialProperty;
		public int MaterialPropertyLabelResourceID = 213644542;
		public int MaterialPropertyResourceID = 17655492;
		public PropertyManagerPageTextbox MaterialPropertyControl;
		public int DisplayViewsAsShadedResourceID = 122935148;
		public bool ShowEdges;
		public int ShowEdgesResourceID = 225000555;
		public PropertyManagerPageCheckbox ShowEdgesControl;
		public bool NonIsometricViews;
		public int NonIsometricViewsResourceID = 185666922;
		public PropertyManagerPageCheckbox NonIsometricViewsControl;
		public bool IsometricViews;
		public int IsometricViewsResourceID = 239856455;
		public PropertyManagerPageCheckbox IsometricViewsControl;
		public bool WeldCalloutViews;
		public int WeldCalloutViewsResourceID = 116713922;
		public PropertyManagerPageCheckbox WeldCalloutViewsControl;
		public int ViewRenderQualityResourceID = 167751661;
		public bool UsePrecisionQuality;
		public int UsePrecisionQualityResourceID = 246722600;
		public PropertyManagerPageCheckbox UsePrecisionQualityControl;
		public int ProjectionMethodResourceID = 116357689;
		public bool UseFirstAngleProjection;
		public int UseFirstAngleProjectionResourceID = 13622254;
		public PropertyManagerPageCheckbox UseFirstAngleProjectionControl;
		public PropertyManagerPage2 CalloutUI;
		public int ScopeResourceID = 128433623;
		public int CalloutBodiesResourceID = 89157234;
		public PropertyManagerPageSelectionbox CalloutBodiesControl;
		/// <summary>
		/// Registered once in ConnectToSW with the string parameters "ViewName" and "Bodies";
		/// GetAttribute finds body attributes through it.
		/// </summary>
		public AttributeDef Definition;
		/// <summary>
		/// Rebuilt by each GetRotationMatrices call. Its rotations have already passed through
		/// RoundToZero, so they compare with the current rotation read in GetCurrentViewName.
		/// </summary>
		public List<KeyValuePair<string, double[]>> Matrices;
		/// <summary>
		/// The order matters: GetRotationMatrices converts a position here into a standard view
		/// number by adding one, so "*Front" is 1 and "*Dimetric" is 9.
		/// </summary>
		public static string[] StandardViewNames = new string[]
		{
			"*Front",
			"*Back",
			"*Left",
			"*Right",
			"*Top",
			"*Bottom",
			"*Isometric",
			"*Trimetric",
			"*Dimetric"
		};
	}
}
