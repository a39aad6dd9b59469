/*
 * Declares a data presenter field subtype that adds no behaviour.
 */
using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    public class NotEmptyField : Field
    {
        public NotEmptyField() : base()
        {
        }
    }
}
