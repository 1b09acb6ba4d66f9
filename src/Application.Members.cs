using DraftingExtensions;
using SolidWorks.Interop.sldworks;

namespace DrawingGenerator
{
	public partial class Application
	{
		public License LicenseInstance;

		/// <summary>
		/// Hooks the delete notifications of a part, once, when it becomes the active document.
		/// </summary>
		public int ActiveModelDocChange()
		{
			if (App.IActiveDoc2 is PartDoc partDoc)
			{
				partDoc.DeleteItemPreNotify -= BeforeDelete;
				partDoc.DeleteItemPreNotify += BeforeDelete;
				partDoc.DeleteItemNotify -= AfterDelete;
				partDoc.DeleteItemNotify += AfterDelete;
			}
			return 0;
		}
	}
}
