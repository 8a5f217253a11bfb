using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace ClassicService
{
	/// <summary>
	/// Lets installation tools find and run this installer from the assembly.
	/// </summary>
	[RunInstaller(true)]
	public class ClassicServiceInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceInstaller classicInstaller;
		private System.ServiceProcess.ServiceProcessInstaller processInstaller;
		private System.ComponentModel.Container components = null;

		public ClassicServiceInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();

			// Instantiate installers for process and services. 
			processInstaller	= new System.ServiceProcess.ServiceProcessInstaller();
			// One process installer and one service installer, matching the single service hosted
			// by Main.
			classicInstaller	= new System.ServiceProcess.ServiceInstaller();

			// The services run under the system account.
			processInstaller.Account	= ServiceAccount.LocalSystem;

			// The services are started automatically.
			classicInstaller.StartType	= ServiceStartMode.Automatic;

			// ServiceName must equal those on ServiceBase derived classes.
			classicInstaller.ServiceName =	ClassicService.MyServiceName;
			// The name must match ClassicService.ServiceName, or the installed entry will not bind
			// to the running service.
			classicInstaller.DisplayName =  ClassicService.MyDisplayName;

			// Add installers to collection. Order is not important.
			Installers.Add(classicInstaller);
			Installers.Add(processInstaller);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
