using System;
using System.Timers;
using System.Security.Principal;
using System.ServiceProcess;

namespace ClassicService
{
	public class ClassicService : System.ServiceProcess.ServiceBase
	{
		// Specifies what string to display for the service 
		private const string _DisplayName	= "SourceOffSite 4 Server";
		private const string _ServiceName	= "SosSvrSvc.net";
		private System.ComponentModel.Container components = null;
		Server _server								= null;
		
		public ClassicService()
		{
			InitializeComponent();
		}

		public static string MyServiceName
		{
			get
			{
				return _ServiceName;
			}
		}

		public static string MyDisplayName
		{
			get
			{
				return _DisplayName;
			}
		}

		// The main entry point for the process
		static void Main(string[] args)
		{
			ClassicService winService;
			// A first argument of "1" runs the server directly in this process instead of through
			// the service control manager; OnStart returns without blocking here.
			if (args != null && args.Length > 0 && args[0] == "1")
			{
				winService = new ClassicService();
				winService.OnStart(args);
			}
			else
			{

				// Note: Regardless of how you configure the services 
				// in the “Installer” class, this entry point specifies that all 
				// services in this executable are to be hosted in a single process.

				System.ServiceProcess.ServiceBase[] ServicesToRun;

				// Add as many service objects as you need to use
				ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ClassicService() };

				// Blocks until the service control manager stops every service listed.
				System.ServiceProcess.ServiceBase.Run(ServicesToRun);
			}
		}

		/// <summary> 
		/// This required method is for hooking up the service.
		/// </summary>
		private void InitializeComponent()
		{
			components							= new System.ComponentModel.Container();

			this.ServiceName					= _ServiceName;
			this.AutoLog						= true;
			this.CanStop						= true;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Start the service.
		/// </summary>
		/// <param name="args">Service specific args</param>
		protected override void OnStart(string[] args) 
		{
			// A fresh Server is created on every start, replacing any earlier instance.
			_server							= new Server();				
			bool StartupRetCode				= _server.Startup(args);
			if (!StartupRetCode)
			{
				Log.Message("Error starting up server. Stopping now....");
				// Throwing from OnStart makes the service fail to start rather than stay running
				// without a working server.
				throw new Exception("Error starting the 'SOS 4' server. Please check the server log for more details.");
			}
		}


		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop() 
		{
			Log.Message("Stopping the service.");
			try
			{
				// Stops every listener before the log, so messages written while listeners shut
				// down can still be logged.
				foreach (Listener listener in _server.Listeners)
				{
					listener.Stop();
				}
				Log.Stop();
			} 
			catch 
			{
			}
		}
	}
}
