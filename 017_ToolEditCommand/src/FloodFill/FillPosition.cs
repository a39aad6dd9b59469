/*
 * Holds an integer X and Y pixel coordinate as a value type.
 */
namespace ToolEditCommand.FloodFill
{
    public struct FillPosition
    {
        public int X;
        public int Y;
        public FillPosition(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
