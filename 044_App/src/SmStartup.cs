namespace App
{
    /// <summary>
    /// Both integers pass by reference, so a handler's assignments change the caller's variables.
    /// </summary>
    public delegate void RefIntPairAction(ref int x, ref int y);
}
