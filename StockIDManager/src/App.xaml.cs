namespace WelneRio.Manager
{
    public partial class App : System.Windows.Application
    {
    }
}
