/*
 * Holds the outcome of one autofunction run: whether it ran, its result code, the optical settings
 * it produced and the autofunction description it was created for.
 */
using Maps.Plugin.SEM.API;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.AligningEnergies
{
	public class AutofunctionProduct
	{
		public bool IsRun { get; set; }
		public AutofunctionResult AFResult { get; set; }
		public AbsoluteOpticalSettings OpticalSettings { get; set; }
		public AutoFunctionInfo AutoFunctionInfo { get; set; }
		/// <summary>
		/// True only after a run ended OKd or OKd_OutsideLimitsOrInconsistent; no run, or any other
		/// result, gives false.
		/// </summary>
		public bool CanApplySettings => IsRun && (AFResult == AutofunctionResult.OKd || AFResult == AutofunctionResult.OKd_OutsideLimitsOrInconsistent);
		public AutofunctionProduct(AutoFunctionInfo autoFunctionInfo)
		{
			AutoFunctionInfo = autoFunctionInfo;
		}
	}
}
