/*
 * Keeps a static, ordered list of drill-down handlers and dispatches grid drill-down events to
 * them. Handlers run in registration order, and each receives the same DrillDownArgs, until one
 * sets Handle.
 */
using Infragistics.Windows.DataPresenter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarriLio
{
    public sealed class DrillDownFunc
    {
        /// <summary>
        /// Static, so registrations are shared by every grid that reaches DrillDown.
        /// </summary>
        private static List<DrillDownHandler> list = new List<DrillDownHandler>();

        public static void Registry(DrillDownHandler action)
        {
            // Delegates compare equal when target and method match, so registering the same
            // handler twice has no effect.
            if (list.Any(x => x == action)) return;

            list.Add(action);
        }

        public static void UnRegistry(DrillDownHandler action)
        {
            if (!list.Any(x => x == action)) return;

            list.Remove(action);
        }

        internal static void DrillDown(XamDataGrid grd, DrillDownArgs e)
        {
            if (list.Count == 0) return;
            foreach (var item in list)
            {
                item(grd, e);
                // Later handlers are skipped once any handler sets Handle.
                if (e.Handle) return;
            }
        }
    }

    public sealed class DrillDownArgs : EventArgs
    {
        public bool Handle { get; set; }
        public DataRecord Record { get; set; }
        public Field Field { get; set; }

        public DrillDownArgs(DataRecord rec, Field field)
        {
            Record = rec;
            Field = field;
        }
    }
}
