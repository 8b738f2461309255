namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    /// <summary>
    /// Results that are returned by the MEA
    /// </summary> 
    public enum JobResultsEnum
    {
        /// <summary>
        /// Results not known, job still in progress
        /// </summary>
        None,
        /// <summary>
        /// Job finished successfully 
        /// </summary>
        OK,
        /// <summary>
        /// Job aborted with error
        /// </summary>
        Failed,
        /// <summary>
        /// Job cancelled by user, e.g., early termination
        /// </summary>
        Aborted
    }
}
