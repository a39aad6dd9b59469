using DalnoLio;

namespace SmOptions
{
    /// <summary>Options module (menu 01.01.49): shows the options list.</summary>
    public class StartUp : StartupBase
    {
        public override void Run()
        {
            Namespace = "SmOptions";
            new FrmOptions().ShowDialog();
        }
    }
}
