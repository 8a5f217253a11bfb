namespace ClassicService
{
	/// <summary>
	/// What we send down for web projects/deploy locations.
	/// </summary>
	public class WebProject
	{
		public WebProject()
		{
		}

		private string _strProject;
		public string Project
		{
			get { return _strProject;}
			set { _strProject = value;}
		}

		private string _strDeployDir;
		public string DeployDir
		{
			get { return _strDeployDir;}
			set { _strDeployDir = value;}
		}
	}
}
