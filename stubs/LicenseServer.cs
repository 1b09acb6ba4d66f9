// Stand-in of the licence server that DraftingExtensions.License asks for seats. The real server can't
// be had here, so this one refuses every request.
namespace DraftingExtensions
{
    public static class LicenseServer
    {
        public static bool RequestSeat(string Product, string Feature, string Key, out string Reason)
        {
            Reason = $"The licence server refused a seat of {Product} ({Feature}).";
            return false;
        }

        public static bool ReleaseSeat(string Product, string Feature)
        {
            return false;
        }
    }
}
