using Infragistics.Windows.DataPresenter;

namespace DalnoLio
{
    /// <summary>
    /// One pasted value with its target field and line in the paste; all properties stay writable.
    /// </summary>
    public sealed class DataPastedValue
    {
        /// <summary>
        /// Field with column metadata
        /// </summary>
        public Field Field { get; set; }

        /// <summary>
        /// Cell line
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public object Value { get; set; }

        public DataPastedValue(Field field, int line, object value)
        {
            Field = field;
            Line = line;
            Value = value;
        }


    }


}
