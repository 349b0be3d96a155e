namespace MelveVo.Plugin.Shipping.ShipStation.Services
{
    public static class ZENDATRAHelper
    {
        /// <summary>
        /// Trims the value; null gives an empty string
        /// </summary>
        public static string Cleanup(string value)
        {
            return value?.Trim() ?? string.Empty;
        }
    }
}
