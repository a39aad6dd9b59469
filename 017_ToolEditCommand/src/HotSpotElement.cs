/*
 * Holds one hot spot: an ID, a color, a title and a description, each a plain get/set property
 * over its own field with no checks. ToString shows the ID and the color's red, green and blue
 * bytes, so alpha does not appear.
 */
using System.Windows.Media;

namespace ToolEditCommand
{
    public class HotSpotElement
    {
        private Color m_hotSpotColor;
        private int m_hotSpotID;
        private string m_description;
        private string m_title;

        public Color HotSpotColor
        {
            get { return this.m_hotSpotColor; }
            set { this.m_hotSpotColor = value; }
        }

        public int HotSpotID
        {
            get { return this.m_hotSpotID; }
            set { this.m_hotSpotID = value; }
        }

        public string Description
        {
            get { return this.m_description; }
            set { this.m_description = value; }
        }

        public string Title
        {
            get { return this.m_title; }
            set { this.m_title = value; }
        }

        /// <summary>
        /// Example: ID 3 with color (255, 0, 10) prints "HotSpot: 3 (255-0-10)".
        /// </summary>
        public override string ToString()
        {
            return string.Format("HotSpot: {0} ({1}-{2}-{3})", this.HotSpotID, this.HotSpotColor.R, this.HotSpotColor.G, this.HotSpotColor.B);
        }
    }
}
