/*
 * Enables configuration from every location, then creates and initializes a Terminal.Gui
 * application, runs TUICloudWindow until it closes and disposes it; on Windows the console input
 * and output encodings are first set to UTF-8.
 */
using System.Text;
using Terminal.Gui.App;
using Terminal.Gui.Configuration;


internal class Program
{
    static void Main(string[] args)
    {
        
        ConfigurationManager.Enable(ConfigLocations.All);

        if(!OperatingSystem.IsWindows()) { Application.Create().Init("dotnet").Run<TUICloudWindow>().Dispose(); }
        else
        {
           Console.OutputEncoding = Encoding.UTF8;
           Console.InputEncoding = Encoding.UTF8;
           Application.Create().Init("dotnet").Run<TUICloudWindow>().Dispose();
        }
    }
}
