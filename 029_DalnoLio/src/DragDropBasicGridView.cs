/*
 * A Grid subclass with only an empty constructor and no added behavior.
 */
using Newtonsoft.Json;
using System.Windows.Controls;

namespace DalnoLio
{
    public class DragDropBasicGridView : Grid
    {

        public DragDropBasicGridView() { }
    }
}
