namespace Norvinex
{
    /// <summary>
    /// What Classifier.Predict found: the predicted class (0 or 1) and the matches it rests on;
    /// Results is null when nothing matched.
    /// </summary>
    public sealed class ResultSet
    {
        public ResultSet(int predict)
        {
            Predict = predict;
        }

        public ResultSet(byte predict, ResultInfo[] results)
        {
            Predict = predict;
            Results = results;
        }

        public int Predict { get; private set; }

        public ResultInfo[] Results { get; private set; }
    }
}
