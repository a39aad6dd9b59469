namespace DalnoLio
{
    /// <summary>
    /// Trạng thái DropState
    /// </summary>
    public enum DropState
    {
        /// <summary>
        /// Values start at 1, so a default 0 is neither state.
        /// </summary>
        CanDrop = 1,
        CannotDrop = 2
    };

    /// <summary>
    /// Liệt kê các kiểu lấy âm
    /// </summary>
    public enum NegativeSumType
    {
        None,
        Positive,
        Negative,
        NegativeAndInverse,
        Inverse,
        ABS
    };
}
