/*
 * Declares an empty type that ErrorLog's two-argument CatchMessage overloads accept.
 */
namespace GarviDor
{
    public class ErrorInfo
    {
        public ErrorInfo()
        {
        }
    }
}
