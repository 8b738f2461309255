/*
 * Result-info types: an empty abstract base, and an autofunction variant that carries a message.
 */
using Newtonsoft.Json;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	public class AutofunctionsJobResultInfo : JobResultInfo
	{
		public string Message { get; set; }
	}

	public abstract class JobResultInfo
	{

	}
}
