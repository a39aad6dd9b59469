/*
 * Plain data holder for three names, set one by one or all at once through the three-argument
 * constructor.
 */
namespace SmOptions
{
	public class RoundItem
	{
		public string ScaleName { get; set; }
		public string IpName { get; set; }
		public string RoundName { get; set; }

		public RoundItem() { }

		public RoundItem(string scaleName, string ipName, string roundName)
        {
			ScaleName = scaleName;
			IpName = ipName;
			RoundName = roundName;
        }
	}
}
