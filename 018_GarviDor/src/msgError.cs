using System;

namespace GarviDor
{
    /// <summary>
    /// Reports an error that a library caught, through ErrorLog.
    /// </summary>
    public class msgError
    {
        public static void setError(Exception e)
        {
            ErrorLog.CatchMessage(e);
        }
    }
}
