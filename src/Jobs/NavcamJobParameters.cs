namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	/// <summary>
	/// Parameters for Navcam Job
	/// </summary>
	public class NavcamJobParameters : JobParameters
	{
		/// <summary>
		/// Quad to be acquired by Navcam
		/// </summary>
		public int Quad { get; set; }

		/// <summary>
		/// Sets the defaults each new instance starts with; callers may overwrite Quad.
		/// </summary>
		public NavcamJobParameters()
		{
			DisplayName = "Navigation Camera Job";
			Quad = 3;
		}
	}
}
