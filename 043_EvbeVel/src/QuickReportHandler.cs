/*
 * Declares the callback signature for quick-report events, which pass QuickReportArgs.
 */
namespace EvbeVel
{
    public delegate void QuickReportHandler(object sender, QuickReportArgs e);
}
