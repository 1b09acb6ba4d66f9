using SolidWorks.Interop.sldworks;
using System;
using System.IO;
using System.Text.Json;

namespace DraftingExtensions
{
    /// <summary>
    /// A seat of a product's feature, held from the licence server with the key of the licence file.
    /// </summary>
    public class License
    {
        private readonly SldWorks App;
        private readonly string Product;
        private readonly string Feature;
        private readonly string LicenseFilePath;
        private bool Connected;

        public License(SldWorks App, string product, string feature, string licenseFilePath)
        {
            this.App = App;
            Product = product;
            Feature = feature;
            LicenseFilePath = licenseFilePath;
        }

        /// <summary>
        /// Reads the key from the licence file ({"Key": "..."}) and asks the licence server for a seat; the user
        /// is told when none is given.
        /// </summary>
        public bool Connect()
        {
            try
            {
                string Key = File.Exists(LicenseFilePath) ? JsonDocument.Parse(File.ReadAllText(LicenseFilePath)).RootElement.GetProperty("Key").GetString() : null;
                if (!LicenseServer.RequestSeat(Product, Feature, Key, out string Reason))
                {
                    throw new ApplicationDefinedException(Reason);
                }
                Connected = true;
            }
            catch (Exception x)
            {
                Utility.DisplayMessage(App, x, "DraftingExtensions.License.Connect error code 0x1");
            }
            return Connected;
        }

        public bool IsConnected()
        {
            return Connected;
        }

        /// <summary>
        /// Gives the seat back to the licence server.
        /// </summary>
        public bool Disconnect()
        {
            Connected &= !LicenseServer.ReleaseSeat(Product, Feature);
            return !Connected;
        }
    }
}
