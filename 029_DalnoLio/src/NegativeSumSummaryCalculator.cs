/*
 * Adjusts the sum computed by the base summary calculator according to ValueOption. It can show
 * the absolute value, only the negative or positive part, or the sign-flipped total.
 */
using Infragistics.Windows.DataPresenter;
using System;


namespace DalnoLio
{
    public class NegativeSumSummaryCalculator : SumSummaryCalculator
    {
        public override object EndCalculation(SummaryResult summaryResult)
        {
            // The base result is cast straight to decimal; e.g. a sum of -7 gives 7 for ABS, -7
            // for Negative, 7 for NegativeAndInverse, 0 for Positive and 7 for Inverse.
            decimal result = (decimal)base.EndCalculation(summaryResult);
            switch (ValueOption)
            {

                case NegativeSumType.ABS:
                    return Math.Abs(result);
                case NegativeSumType.Negative:
                    return (result < 0) ? result : 0;
                case NegativeSumType.NegativeAndInverse:
                    return (result < 0) ? -result : 0;
                case NegativeSumType.Positive:
                    return (result > 0) ? result : 0;
                case NegativeSumType.Inverse:
                    return - result;
                   
            }
            // Any other ValueOption value returns the sum unchanged.
            return result;
        }
        public NegativeSumType ValueOption { get; set; }
    }
}
