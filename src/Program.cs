using System.ServiceProcess;

namespace ERA
{
	static class Program
	{
		/// <summary>
		/// Main entry point.
		/// </summary>
		static void Main()
		{
			// Hands the service to the service control manager; this returns only after the
			// service stops.
			ServiceBase.Run(new ServiceBase[]
			{
				new EraService()
			});
		}
	}
}
