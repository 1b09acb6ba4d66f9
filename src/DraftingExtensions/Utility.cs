using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;

namespace DraftingExtensions
{
    public static class Utility
    {
        /// <summary>
        /// Shows an error to the user through the host, the caller's error code before the exception's message.
        /// </summary>
        public static void DisplayMessage(SldWorks App, Exception x, string code)
        {
            App.SendMsgToUser2(string.Concat(code, ": ", x.Message), (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
        }
    }
}
