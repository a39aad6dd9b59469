// Stand-in for the Infragistics WPF Controls namespace (conditions, tab control).
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace Infragistics.Windows.Controls
{
    public interface ICondition
    {
        bool IsMatch(object value, ConditionEvaluationContext context);
    }

    public class ConditionEvaluationContext { }

    public enum LogicalOperator { And, Or }

    public enum ComparisonOperator { Equals, NotEquals, LessThan, LessThanOrEqualTo, GreaterThan, GreaterThanOrEqualTo, Contains, DoesNotContain, StartsWith, DoesNotStartWith, EndsWith, DoesNotEndWith, Like, NotLike, Match, DoesNotMatch, Top, Bottom, TopPercentile, BottomPercentile }

    /// <summary>Conditions joined by And or Or.</summary>
    public class ConditionGroup : ObservableCollection<ICondition>, ICondition
    {
        public LogicalOperator LogicalOperator { get; set; }
        public bool IsMatch(object value, ConditionEvaluationContext context)
        {
            if (Count == 0) return true;
            return LogicalOperator == LogicalOperator.Or ? this.Any(c => c.IsMatch(value, context)) : this.All(c => c.IsMatch(value, context));
        }
    }

    /// <summary>Compares a value with a fixed operand.</summary>
    public class ComparisonCondition : ICondition
    {
        public ComparisonCondition() { }
        public ComparisonCondition(ComparisonOperator op, object value) { Operator = op; Value = value; }
        public ComparisonOperator Operator { get; set; }
        public object Value { get; set; }

        public bool IsMatch(object value, ConditionEvaluationContext context)
        {
            string a = value == null || value == DBNull.Value ? "" : Convert.ToString(value), b = Value == null ? "" : Convert.ToString(Value);
            int cmp;
            decimal da, db;
            if (decimal.TryParse(a, out da) && decimal.TryParse(b, out db)) cmp = da.CompareTo(db);
            else cmp = string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
            switch (Operator)
            {
                case ComparisonOperator.Equals: return cmp == 0;
                case ComparisonOperator.NotEquals: return cmp != 0;
                case ComparisonOperator.LessThan: return cmp < 0;
                case ComparisonOperator.LessThanOrEqualTo: return cmp <= 0;
                case ComparisonOperator.GreaterThan: return cmp > 0;
                case ComparisonOperator.GreaterThanOrEqualTo: return cmp >= 0;
                case ComparisonOperator.Contains: return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) >= 0;
                case ComparisonOperator.DoesNotContain: return a.IndexOf(b, StringComparison.CurrentCultureIgnoreCase) < 0;
                case ComparisonOperator.StartsWith: return a.StartsWith(b, StringComparison.CurrentCultureIgnoreCase);
                case ComparisonOperator.DoesNotStartWith: return !a.StartsWith(b, StringComparison.CurrentCultureIgnoreCase);
                case ComparisonOperator.EndsWith: return a.EndsWith(b, StringComparison.CurrentCultureIgnoreCase);
                case ComparisonOperator.DoesNotEndWith: return !a.EndsWith(b, StringComparison.CurrentCultureIgnoreCase);
                default: return true;
            }
        }
    }

    public class XamTabControl : TabControl { }

    public class TabItemEx : TabItem { }
}
