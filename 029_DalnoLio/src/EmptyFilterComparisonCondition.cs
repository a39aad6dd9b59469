/*
 * Grid filter condition that matches empty cells: null, DBNull, or a value whose text is blank
 * after trimming, so "   " matches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.OleDb;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Editors;
using System.Data.SqlClient;

namespace DalnoLio
{
    class EmptyFilterComparisonCondition : Infragistics.Windows.Controls.ICondition, System.ICloneable
    {
        #region ICloneable Members

        /// <summary>
        /// The condition holds no state, so a fresh instance serves as the clone.
        /// </summary>
        public object Clone()
        {
            return new EmptyFilterComparisonCondition();
        }

        #endregion

        #region ICondition Members

        public bool IsMatch(object value, Infragistics.Windows.Controls.ConditionEvaluationContext context)
        {
            return (value == null || value == DBNull.Value || string.IsNullOrEmpty(value.ToString().Trim()));
        }

        #endregion

        public override string ToString()
        {
            // The display text is a single no-break space.
            return "\u00A0";
        }
    }
}
