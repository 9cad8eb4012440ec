/*
 * The entry point: one main window, which lives in the notification area.
 */
namespace VpnDesk;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
    }
}
