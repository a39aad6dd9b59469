/*
 * Holds mail settings as static properties, filled once by the static constructor on first use of
 * Info. It starts from fixed defaults and, unless MailConfig equals the no-config marker, reads
 * that XML and takes the sender address, decrypted sender password and receiver address from the
 * first rows matching two filters. Host comes from the application path.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace TallaVia
{
    internal class Info
    {
        static Info()
        {
            fromAddress = "<SENDER_ADDRESS>";
            fromPass = "<SENDER_PASSWORD>";
            toAddress = "";
            host = 1;

            DataSet set = new DataSet();
            string config = StartUp.CachedUpdateLookup.MailConfig;
            if (config != "<NO_CONFIG>")
            {
                StringReader reader = new StringReader(config);
                set.ReadXml(reader);
                // If the XML produces no table, Tables[0] throws, which surfaces as
                // TypeInitializationException on any later use of Info.
                DataView view = new DataView(set.Tables[0]);
                view.RowFilter = "<SENDER_FILTER>";
                if (view.Count > 0)
                {
                    fromAddress = view[0]["<ADDRESS_COLUMN>"].ToString().Trim();
                    fromPass = StartUp.DecryptString(view[0]["<PASSWORD_COLUMN>"].ToString());
                }
                // Setting RowFilter again filters the whole table afresh, not the rows matched by
                // the sender filter.
                view.RowFilter = "<RECEIVER_FILTER>";
                if (view.Count > 0)
                {
                    toAddress = view[0]["<ADDRESS_COLUMN>"].ToString().Trim();
                }
            }

            // A path matching neither key keeps the default host of 1.
            if (DalnoLio.StartupBase.ApplicationPath.Equals("<HOST_1_KEY>"))
                host = 1;
            else if (DalnoLio.StartupBase.ApplicationPath.Equals("<HOST_2_KEY>"))
                host = 2;
        }

        public Info()
        {
        }

        #region ====== PROPERTIES

        internal static string fromAddress { get; set; }
        internal static string fromName { get; set; }
        internal static string fromPass { get; set; }
        internal static string subject { get; set; }
        internal static string toAddress { get; set; }
        internal static int host { get; set; }

        #endregion
    }
}
