/*
 * String constants for the two length units, centimeters and inches.
 */
namespace MelveVo.Plugin.Shipping.ShipStation.Domain
{
    public static class MeasurementUnits
    {
        public const string Centimeters = "centimeters";

        public const string Inches = "inches";
    }
}
