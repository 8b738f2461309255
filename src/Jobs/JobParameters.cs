/*
 * Abstract base for the plugin's job parameter types. It is marked for data-contract serialization
 * that keeps object references, sets the display name "Unknown Job" until a subclass changes it,
 * and exposes a DisplayNameChanged event that subclasses raise through OnDisplayNameChanged.
 */
using System;
using Rendario.Common.Metadata;
using Maps.Common.PerseusBase;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Data.Job;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.DataStructures.EarlyTermination;
using Rendario.Applications.Perseus.Base.Types;
using System.Timers;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.AligningEnergies;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Newtonsoft.Json;
using Maps.LoggingService;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs
{
	/// <summary>
	/// IsReference = true keeps object identity when the same instance appears more than once in a
	/// serialized graph.
	/// </summary>
	[DataContract(IsReference = true)]
	[KnownType(typeof(JobBase))]
	public abstract class JobParameters : JobBase, ISemJobParameters, IJob
	{
		public event EventHandler DisplayNameChanged;
		
		/// <summary>
		/// With no subscribers the null-conditional skips the call.
		/// </summary>
		protected void OnDisplayNameChanged()
		{
			DisplayNameChanged?.Invoke(this, EventArgs.Empty);
		}

		public JobParameters()
		{
			DisplayName = "Unknown Job";
		}
	}
}
