namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	/// <summary>
	/// Special class storing info about the job result
	/// </summary>
	public class SbfiJobResultInfo : JobResultInfo
	{
		/// <summary>
		/// True if acquisition was stopped by pressing the stop button
		/// </summary>
		public bool StoppedByUser { get; set; }
	}

}
