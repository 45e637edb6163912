using System;
using System.Drawing;
using System.IO;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;

namespace TorsaZa.Common.Helpers
{
    public static class ImageHelper
    {
        public static void LoadIcon(Action<Icon> setIcon, Icon icon)
        {
            try
            {
                setIcon(icon);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Shows the organization's logo, which the service stores base64-encoded in the registry
        /// value Logo; without one the designer's image stays.
        /// </summary>
        public static void LoadLogo(Action<Image> setLogo)
        {
            try
            {
                if (!string.IsNullOrEmpty(Reg.Logo))
                    setLogo(Image.FromStream(new MemoryStream(Convert.FromBase64String(Reg.Logo))));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
