// Stand-in of the SolidWorks API's constants (SolidWorks.Interop.swconst). SolidWorks, the host, is a CAD
// system that can't run here: this file holds only the enums and members that the add-in uses.
using System;

namespace SolidWorks.Interop.swconst
{
    [Flags]
    public enum swAddControlOptions_e { swControlOptions_Visible = 1, swControlOptions_Enabled = 2 }

    [Flags]
    public enum swAddGroupBoxOptions_e { swGroupBoxOptions_Expanded = 2, swGroupBoxOptions_Visible = 8 }

    public enum swAssociatedEntityStates_e { swIsEntityInvalid = 0 }

    public enum swBOMConfigurationAnchorType_e { swBOMConfigurationAnchor_TopRight = 2 }

    public enum swBodyFolderTypes_e { swSolidBodyFolder = 3, swCutListFolder = 5 }

    public enum swCustomInfoGetResult_e { swCustomInfoGetResult_CachedValue = 0, swCustomInfoGetResult_NotPresent = 1, swCustomInfoGetResult_ResolvedValue = 2 }

    public enum swDimensionType_e { swLinearDimension = 2, swRadialDimension = 6 }

    public enum swDisplayMode_e { swHIDDEN = 2, swSHADED = 3 }

    /// <summary>
    /// Only the part type is here. The real enum also has members for assemblies and drawings, so
    /// this stub gives no name to those document types.
    /// </summary>
    public enum swDocumentTypes_e { swDocPART = 1 }

    public enum swDwgPaperSizes_e { swDwgPaperBsize = 8, swDwgPapersUserDefined = 12 }

    public enum swDwgTemplates_e { swDwgTemplateCustom = 12 }

    public enum swImportModelItemsSource_e { swImportModelItemsFromEntireModel = 0 }

    public enum swInConfigurationOpts_e { swThisConfiguration = 1 }

    public enum swInsertAnnotation_e { swInsertDimensionsMarkedForDrawing = 8 }

    public enum swMessageBoxBtn_e { swMbOk = 2 }

    public enum swMessageBoxIcon_e { swMbWarning = 1, swMbStop = 4 }

    public enum swNotifyEntityType_e { swNotifyFeature = 2 }

    public enum swParamType_e { swParamTypeString = 3 }

    public enum swPropertyManagerPageCloseReasons_e { swPropertyManagerPageClose_Okay = 1, swPropertyManagerPageClose_Cancel = 2, swPropertyManagerPageClose_Apply = 6 }

    public enum swPropertyManagerPageControlLeftAlign_e { swControlAlign_LeftEdge = 1 }

    public enum swPropertyManagerPageControlType_e { swControlType_Label = 1, swControlType_Checkbox = 2, swControlType_Button = 3, swControlType_Textbox = 6, swControlType_Selectionbox = 10 }

    public enum swPropertyManagerPageMessageExpanded { swMessageBoxExpand = 1 }

    public enum swPropertyManagerPageMessageVisibility { swMessageBoxVisible = 1 }

    [Flags]
    public enum swPropertyManagerPageOptions_e { swPropertyManagerPageOption_OkayButton = 1, swPropertyManagerPageOption_CancelButton = 2, swPropertyManagerPageOption_LockedPage = 4, swPropertyManagerPageOption_PushpinButton = 32 }

    public enum swPropertyManagerPageStatus_e { swPropertyManagerPage_Okay = 0 }

    /// <summary>
    /// Only five selection types are here, while the real enum has many more. Any other type number
    /// gets no name in this stub.
    /// </summary>
    public enum swSelectType_e { swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelSOLIDBODIES = 76, swSelBODYFOLDER = 118 }

    public enum swUserPreferenceStringValue_e { swFileTemplateDrawing = 9, swBomTemplate = 14 }
}
