using DalnoLio;

namespace GarriLio
{
    /// <summary>
    /// Signature for drill-down subscribers; DrillDownArgs comes from DalnoLio.
    /// </summary>
    public delegate void DrillDownHandler(object sender, DrillDownArgs e);
}
