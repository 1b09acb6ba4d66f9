// Stand-in of the SolidWorks API's interfaces that an add-in implements (SolidWorks.Interop.swpublished).
// It holds what the stand-in host calls on them.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }

    public interface IPropertyManagerPage2Handler9
    {
        void OnClose(int Reason);
        void AfterClose();
        void OnCheckboxCheck(int Id, bool Checked);
        void OnTextboxChanged(int Id, string Text);
    }
}
