/*
 * Maps the document's model unit system to snap step sizes and to an area string. The two snap
 * methods return a coarse and a fine step in model units for millimeters, centimeters, meters,
 * feet and inches, and 0 for any other unit. FormatArea converts metric areas to square meters and
 * imperial ones to square feet, then formats them with two decimals.
 */
using Rhino;
using Rhino.Geometry;

namespace InsightDraw.Core
{
    /// <summary>
    /// Unit helpers. Snap increments and area conversions depend on the document's model unit system.
    /// </summary>
    public static class UnitHelper
    {
        /// <summary>Primary snap increment, used for major adjustments.</summary>
        public static double GetCoarseSnapIncrement(RhinoDoc doc)
        {
            // In the metric units each coarse step is ten times the fine step; for feet it is 12
            // fine steps, and for inches it is 8.
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters:     return 10.0;    // 10mm ≈ 3/8"
                case UnitSystem.Centimeters:     return 1.0;     // 1cm
                case UnitSystem.Meters:          return 0.10;    // 10cm
                case UnitSystem.Feet:            return 1.0;     // 1ft
                case UnitSystem.Inches:          return 1.0;     // 1"
                default:                          return 0.0;     // 0 = let Rhino decide
            }
        }

        /// <summary>Secondary/fine snap increment.</summary>
        public static double GetFineSnapIncrement(RhinoDoc doc)
        {
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters:     return 1.0;     // 1mm
                case UnitSystem.Centimeters:     return 0.10;    // 1mm
                case UnitSystem.Meters:          return 0.01;    // 1cm
                case UnitSystem.Feet:            return 1.0/12.0;  // 1"
                case UnitSystem.Inches:          return 0.125;     // 1/8"
                default:                          return 0.0;     // 0 = let Rhino decide
            }
        }

        /// <summary>Converts world-space area to a display string in natural paper units.</summary>
        public static string FormatArea(RhinoDoc doc, double area)
        {
            // Example: 2,500,000 in a millimeter document is divided by 1,000,000 to give 2.5,
            // which returns "2.50 m²"; 288 in an inch document is divided by 144 to give 2, which
            // returns "2.00 ft²".
            double converted;
            string unitLabel;
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters: converted = area / 1_000_000.0;   unitLabel = "m²"; break;
                case UnitSystem.Centimeters: converted = area /    10_000.0;   unitLabel = "m²"; break;
                case UnitSystem.Meters:      converted = area;               unitLabel = "m²"; break;
                case UnitSystem.Kilometers:  converted = area * 1_000_000.0; unitLabel = "m²"; break;
                case UnitSystem.Inches:      converted = area / 144.0;        unitLabel = "ft²"; break;
                case UnitSystem.Feet:        converted = area;                unitLabel = "ft²"; break;
                case UnitSystem.Yards:       converted = area * 9.0;          unitLabel = "ft²"; break;
                // One mile is 5,280 feet, so a square mile is 5,280 × 5,280 = 27,878,400 square
                // feet.
                case UnitSystem.Miles:       converted = area * 27_878_400.0; unitLabel = "ft²"; break;
                default:                     return string.Format("{0:N2}", area);  // unknown unit fallback
            }
            return string.Format("{0:N2} {1}", converted, unitLabel);
        }
    }
}
