/*
 * Defines a delegate type for methods that take one ReportArgs and return nothing.
 */
namespace SysLib
{
    public delegate void ReportHandler(ReportArgs args);
}
