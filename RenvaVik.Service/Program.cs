using System.Configuration.Install;
using System.ServiceProcess;
using Unity;
namespace RenvaVik.Service
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
            {
                new BraneRo() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
