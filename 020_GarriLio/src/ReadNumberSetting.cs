/*
 * Plain value type grouping five text fields, an int Read and the IsMultiplicationForHundred flag.
 */
namespace GarriLio
{
    public struct ReadNumberSetting
    {
        public string BeginText;
        public string PointText;
        public string EndText;

        public string EndPointText;
        public string Only;
        public int Read;
        public bool IsMultiplicationForHundred;
    }
}
