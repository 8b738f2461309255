/*
 * Runs an ordered series of microscope autofunctions for one tile layer job and records a pass or
 * fail result for each one that ran. Execute queues each known autofunction that has a definition
 * in the parameters and passes the aligning-type filter. RunAutofunctions then turns the beam on
 * and runs them one by one, with abort checks between steps. After each run, the microscope's
 * optical settings are read back and the fields that belong to that kind of autofunction are
 * copied into workOpticalSettings, whose ImageShift is passed on to the next autofunction. While
 * they run, log events from the autofunction library go to the job log, and diagnostic images can
 * be saved to a directory for each autofunction.
 */
using AutoFunctionLibrarySem.Infrastructure.Logging;
using Common.SimpleImageProcessing;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs.AligningEnergies;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Newtonsoft.Json.Linq;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Infrastructure.Performance;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class AutofunctionsJob : SemTileLayerJob
    {
        /// <summary>
        /// Set for each run in RunAutofunction and cleared by OnAbort and at the end of Execute;
        /// OnAbort uses it to reach the running autofunction.
        /// </summary>
        private IAutofunction currentActiveAutofuncion;
        /// <summary>
        /// Taken from the parameters in SetParameters, so SetParameters must run before Execute;
        /// UpdateOpticalSettings overwrites selected fields after each run, and its ImageShift is
        /// handed to each new autofunction and to the read-back of settings.
        /// </summary>
        private AbsoluteOpticalSettings workOpticalSettings;
        /// <summary>
        /// Filled by Execute in the order of its enqueue calls, which is the run order; cleared at
        /// the start of every Execute.
        /// </summary>
        private List<AutoFunctionInfo> autofunctionsToExecute;
        public AutofunctionType Type;
        /// <summary>
        /// Created in SetParameters and filled by AddAFresult only for autofunctions that actually
        /// ran; Execute scans it to decide whether the job failed.
        /// </summary>
        public Dictionary<AutoFunctionInfo, AutofunctionResult> AFresults { get; private set; }
        /// <summary>
        /// Together with AFOrder this names the diagnostics subdirectory, so both must be set
        /// before GetDiagnosticsDir is called for a run.
        /// </summary>
        private string CurrentAFClassname;
        private int AFOrder;

        private Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService.IJobEstimationStatisticsService JobEstimationStatisticsService { get { return JobTools.JobEstimationStatisticsService; } }

        public AutofunctionsJob()
        {
            Name = "AutofunctionsJob";
            DisplayName = "Autofunctions";
            autofunctionsToExecute = new List<AutoFunctionInfo>();
        }

        /// <summary>
        /// The as cast yields null when Parameters is of another type, so every member that reads
        /// it relies on SetParameters having been given AutofunctionsJobParameters.
        /// </summary>
        private Jobs.AutofunctionsJobParameters AutofunctionParameters
        {
            get
            {
                return Parameters as Jobs.AutofunctionsJobParameters;
            }
        }

        /// <summary>
        /// Also replaces AFresults with an empty dictionary, so results from an earlier run are
        /// dropped.
        /// </summary>
        public void SetParameters(Jobs.AutofunctionsJobParameters pars)
        {
            Parameters = pars;
            workOpticalSettings = pars.WorkOpticalSettings;
            AFresults = new Dictionary<AutoFunctionInfo, AutofunctionResult>();
        }

        /// <summary>
        /// Reads the field once into a local, so the null check and the Abort call work on the same
        /// instance; with nothing running, an abort does nothing here.
        /// </summary>
        protected override void OnAbort()
        {
            var autofunction = currentActiveAutofuncion;
            if (autofunction == null)
            {
                return;
            }
            autofunction.Abort();
            currentActiveAutofuncion = null;
        }

        private void LogSettingsAfterAutofunctionStep(string afName, OpticalSettings settings)
        {
            Log.Trace(this, "            Autofunction-Step: " + afName);
            Log.Trace(this, "            " + settings.MakeInfo());
        }

        private void PrepareWorkingVariables()
        {
            autofunctionsToExecute.Clear();
        }

        /// <summary>
        /// If any recorded result is fail, the job result is set to failed with the display names
        /// joined by commas, e.g. two failures named A and B give "Failed autofunctions: A, B";
        /// otherwise this method sets no result of its own.
        /// </summary>
        protected override void Execute()
        {
            base.Execute();
            STEP("Doing all autofunctions...");
            SetActivityDescription("Starting autofunctions...");
            PrepareWorkingVariables();

            // The order of these calls is the order in which the autofunctions run, so focus steps
            // come after the steps they follow here.
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.sourceTiltInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.sourceTiltMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.contrastBrightnessInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.lensAlignmentInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusAfterLensAlignmentInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusAfterLensAlignmentMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.stigmatorCenteringInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.stigmatorCenteringMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.stigmatorInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusAfterStigmatorInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.focusAfterStigmatorMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.roughPositionAlignmentInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.finalContrastBrightnessInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.finalFocusInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.finalFocusMapsInfo);
            EnqueueAutofunctionIfRequired(AutofunctionsHelper.finePositionAlignmentInfo);

            RunAutofunctions();

            // Cleared once every run is done, so a later abort has nothing to abort.
            currentActiveAutofuncion = null;

            if (AFresults.Values.Any(result => result == AutofunctionResult.fail))
            {
                var failedAutofunctions = AFresults
                    .Where(result => result.Value == AutofunctionResult.fail)
                    .Select(result => result.Key.DisplayName);
                var message = "Failed autofunctions: " + string.Join(", ", failedAutofunctions);
                SetResult(JobResult.Failed(new Jobs.AutofunctionsJobResultInfo { Message = message }));
                return;
            }
        }

        /// <summary>
        /// With nothing queued it returns before turning the beam on. Progress rises evenly, e.g. 4
        /// autofunctions give steps of 25 that reach 100 after the last one. The log handler is
        /// attached only for this loop and removed in finally, even when an abort or exception ends
        /// it.
        /// </summary>
        private void RunAutofunctions()
        {
            if (!autofunctionsToExecute.Any())
            {
                return;
            }

            TurnBeamOn(AutofunctionParameters.BeamType);
            Logger.LogChanged += Logger_LogChanged;
            try
            {
                double currentProgress = 0;
                var step = 100.0 / autofunctionsToExecute.Count;
                foreach (var autofunction in autofunctionsToExecute)
                {
                    // The abort checks between running, applying settings and recording mean an
                    // abort can stop after the run but before its settings or result are kept.
                    AbortionPoint();
                    var result = RunAutofunction(autofunction);
                    AbortionPoint();
                    UpdateOpticalSettings(result);
                    AbortionPoint();
                    AddAFresult(result);
                    currentProgress += step;
                    SetProgress(currentProgress);
                }
            }
            finally
            {
                Logger.LogChanged -= Logger_LogChanged;
            }
        }

        /// <summary>
        /// Copies only the fields that match the kind of autofunction. The stigmator also takes WD,
        /// and position alignment takes ImageShift. Kinds that are not listed, such as the Maps
        /// focus variants, leave the settings unchanged, and so does any result whose
        /// CanApplySettings is false.
        /// </summary>
        private void UpdateOpticalSettings(AutofunctionProduct result)
        {
            if (!result.CanApplySettings)
            {
                return;
            }

            if (result.AutoFunctionInfo == AutofunctionsHelper.sourceTiltInfo || result.AutoFunctionInfo == AutofunctionsHelper.sourceTiltMapsInfo)
            {
                workOpticalSettings.SourceTilt = result.OpticalSettings.SourceTilt;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.contrastBrightnessInfo || result.AutoFunctionInfo == AutofunctionsHelper.finalContrastBrightnessInfo)
            {
                workOpticalSettings.Contrast = result.OpticalSettings.Contrast;
                workOpticalSettings.Brightness = result.OpticalSettings.Brightness;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.focusInfo
                || result.AutoFunctionInfo == AutofunctionsHelper.focusAfterStigmatorInfo
                || result.AutoFunctionInfo == AutofunctionsHelper.focusAfterLensAlignmentInfo
                || result.AutoFunctionInfo == AutofunctionsHelper.finalFocusInfo)
            {
                workOpticalSettings.WD = result.OpticalSettings.WD;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.lensAlignmentInfo)
            {
                workOpticalSettings.LensAlign = result.OpticalSettings.LensAlign;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.stigmatorCenteringInfo || result.AutoFunctionInfo == AutofunctionsHelper.stigmatorCenteringMapsInfo)
            {
                workOpticalSettings.StigmatorCenteringX = result.OpticalSettings.StigmatorCenteringX;
                workOpticalSettings.StigmatorCenteringY = result.OpticalSettings.StigmatorCenteringY;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.stigmatorInfo)
            {
                workOpticalSettings.Stigmator = result.OpticalSettings.Stigmator;
                workOpticalSettings.WD = result.OpticalSettings.WD;
                return;
            }
            if (result.AutoFunctionInfo == AutofunctionsHelper.finePositionAlignmentInfo || result.AutoFunctionInfo == AutofunctionsHelper.roughPositionAlignmentInfo )
            {
                workOpticalSettings.ImageShift = result.OpticalSettings.ImageShift;
            }
        }

        /// <summary>
        /// Looks up the definition by display name and class name, then applies the selector from
        /// AligningHelper for the set aligning type; with no aligning type every found definition
        /// is accepted. Without a definition the autofunction is never queued.
        /// </summary>
        private void EnqueueAutofunctionIfRequired(AutoFunctionInfo info)
        {
            var af = GetAFDefinition(info.DisplayName, info.ClassName);
            var isAFtoEnqueue = AutofunctionParameters.AligningType.HasValue 
                ? Jobs.AligningHelper.AligningTypeSelector[AutofunctionParameters.AligningType.Value] 
                : (x, y, z) => true; 

            if (af != null && isAFtoEnqueue(af, AutofunctionParameters.SelectedTileLists, AutofunctionParameters.TileCoord))
            {
                autofunctionsToExecute.Add(info);
            }
        }

        /// <summary>
        /// Autofunctions that were skipped for lack of a definition leave no entry, so they never
        /// count as failed.
        /// </summary>
        private void AddAFresult(AutofunctionProduct autofunctionResult)
        {
            if (autofunctionResult.IsRun)
            {
                AFresults.Add(autofunctionResult.AutoFunctionInfo, autofunctionResult.AFResult);
            }
        }

        /// <summary>
        /// Returns the first definition whose Name and description name both match, or null when
        /// none does.
        /// </summary>
        private IAutofunctionDefinition GetAFDefinition(string name, string className)
        {
            return AutofunctionParameters.Autofunctions.FirstOrDefault(x => x.Name == name && x.AutofunctionDescription.Name == className);
        }

        /// <summary>
        /// Sets CurrentAFClassname and AFOrder before the factory call, because GetDiagnosticsDir
        /// is evaluated among its arguments and builds the path from them. With no definition it
        /// returns a product with IsRun false and no optical settings.
        /// </summary>
        private AutofunctionProduct RunAutofunction(AutoFunctionInfo info)
        {
            var result = new AutofunctionProduct(info);
            var af = GetAFDefinition(info.DisplayName, info.ClassName);
            if (af != null)
            {
                SetActivityDescription($"Running {info.DisplayName} ...");
                CurrentAFClassname = info.ClassName;
                AFOrder = info.Order;

                currentActiveAutofuncion = AutofunctionsFactory.CreateAutofunction(
                    info.ClassName, af,
                    AutofunctionParameters.EnergyIndex,
                    AutofunctionParameters.ReferenceEnergyIndex,
                    AutofunctionParameters.TilesetName,
                    Parameters.TileLayerGuid,
                    AutofunctionParameters.TilesetResolution,
                    AutofunctionParameters.AcquisitionPosition,
                    workOpticalSettings.ImageShift,
                    GetDiagnosticsDir());

                result.AFResult = ExecuteAutofunction(currentActiveAutofuncion, AutofunctionParameters.ReferenceQuad,
                    AutofunctionParameters.SelectedQuads, AutofunctionParameters.BeamType, info.DisplayName, info.ClassName, info.Order);

                AbortionPoint();

                // For the position alignment class, ImageShift is reset to the configured
                // InitialCorrection, and the read-back below uses that value.
                if (info.ClassName == AutofunctionsHelper.positionAlignmentInfo.ClassName)
                {
                    var positionAlignmentSettings = af.Settings as IPositionAlignmentSettings;
                    workOpticalSettings.ImageShift = positionAlignmentSettings.InitialCorrection;
                }

                // Read optical settings (after autofunction run)
                result.OpticalSettings = AcquisitionManager.ReadOpticalSettingsFromMicroscope(
                    workOpticalSettings.ImageShift,
                    AutofunctionParameters.ReferenceQuad,
                    AutofunctionParameters.BeamType);

                // Logged here, before UpdateOpticalSettings decides which of these read-back
                // values to keep.
                LogSettingsAfterAutofunctionStep(info.DisplayName, result.OpticalSettings);
                result.IsRun = true;
            }
            else
            {
                result.IsRun = false;
            }
            return result;
        }

        /// <summary>
        /// The result starts as fail, so an exception from Start is logged and counted as a failure
        /// instead of ending the job. Acquisition is stopped afterwards only if it was not already
        /// running before the call, which leaves an earlier acquisition as it was. Runtime
        /// statistics are saved whether the run passed or failed.
        /// </summary>
        private AutofunctionResult ExecuteAutofunction(IAutofunction af, int referenceQuad, IList<int> selectedQuads, BeamType beamType, string name, string classname, int aforder)
        {
            var startTime = DateTime.Now;
            CurrentAFClassname = classname;
            AFOrder = aforder;
            // GetDiagnosticsDir creates the directory and this call then deletes it, so each run
            // starts without old images; Logger_LogChanged creates it again when an image is
            // saved.
            ClearDiagnosticsDir();
            var acqRunning = MicroscopeManager.Imaging.IsAcquiring(beamType);
            var result = AutofunctionResult.fail;
            STEP("[+] Starting Autofunction: {0}  ({1})", name, classname);
            try
            {
                ShowSettings(af.Settings);
                using (Profiler.Log("AutoFunction" + name))
                {
                    result = af.Start(referenceQuad, selectedQuads, beamType, AutofunctionParameters.RunsOnTileset);
                }
            }
            catch (Exception e)
            {
                Log.Error(this, "Autofunction " + name + " failure!!", e);
            }
            finally
            {
                if (!acqRunning)
                {
                    MicroscopeManager.Imaging.StopAcquiring(beamType);
                }
            }
            SaveStatistics(name, af.Settings, DateTime.Now - startTime);
            STEP("[-] End of Autofunction: {0}  ({1})", name, classname);
            return result;
        }

        /// <summary>
        /// Writes the settings type followed by every public property as "Name: value, " to the
        /// trace log; null settings are skipped.
        /// </summary>
        private void ShowSettings(AutoFunctionLibrarySem.Interfaces.Settings.ISettings settings)
        {
            if (settings != null)
            {
                StringBuilder str = new StringBuilder();
                var type = settings.GetType();
                str.Append(type);
                foreach (PropertyInfo prop in type.GetProperties())
                {
                    str.Append(string.Format("{0}: {1}, ", prop.Name, prop.GetValue(settings)));
                }
                Log.Trace(this, str.ToString());
            }
        }

        /// <summary>
        /// Every public property value is turned into a string in a JObject, and null values stay
        /// null. Any failure is only logged, so statistics problems never change the autofunction
        /// result.
        /// </summary>
        private void SaveStatistics(string name, AutoFunctionLibrarySem.Interfaces.Settings.ISettings settings, TimeSpan runtime)
        {
            try
            {
                if (settings != null)
                {
                    var properties = new JObject();
                    foreach (PropertyInfo prop in settings.GetType().GetProperties())
                    {
                        properties[prop.Name] = prop.GetValue(settings)?.ToString();
                    }
                    JobEstimationStatisticsService.LogJobRuntime(name,  properties, runtime);
                }
            }
            catch (Exception e)
            {
                Log.Error(this, "Failed to log " + name + " job time estimations", e);
            }
        }

        /// <summary>
        /// The base path comes from the tile layer, the aligning type (LensAlignment when none is
        /// set), the physical plane and the energy index. The subdirectory is named from order and
        /// class, e.g. order 3 and class X give "03_X". It is created when missing.
        /// </summary>
        private string GetDiagnosticsDir()
        {
            var path = DataStorageSettings.GetTilesetAligningDataPath(
                AutofunctionParameters.TileLayerGuid,
                AutofunctionParameters.AligningType ?? AligningType.LensAlignment,
                AutofunctionParameters.CurrentPhysicalPlane,
                AutofunctionParameters.EnergyIndex);
            path = Path.Combine(path, string.Format("{0:00}_{1}", AFOrder, CurrentAFClassname));
            if (!Directory.Exists(path))
            {
                path.CreateDirectoryRecursively();
            }

            return path;
        }

        /// <summary>
        /// Deletes the directory for the current order and class name, so it must be called after
        /// those fields are set for the run.
        /// </summary>
        private void ClearDiagnosticsDir()
        {
            var path = GetDiagnosticsDir();
            if (Directory.Exists(path))
            {
                path.DeleteDirectoryRecursively();
            }
        }

        /// <summary>
        /// Handles log events raised by the autofunction library during RunAutofunctions. A
        /// RawImage or AdornedImage is saved as img_{message}.jpg when the setting for diagnostic
        /// images is on; a null message gives "img_.jpg". Any error is logged and not passed back
        /// to the library.
        /// </summary>
        private void Logger_LogChanged(object sender, LoggerEventArgs e)
        {
            try
            {
                var path = GetDiagnosticsDir();
                if (e.Object != null && SemJobHelper.SemSettingsService.Settings.AFLib_SaveDiagnosticsImages)
                {
                    Img img = null;
                    string filename = "";

                    if (e.Object is RawImage)
                    {
                        img = ImgAdornedTypeConvertor.CreateFromRawImage(e.Object as RawImage);
                    }
                    if (e.Object is AdornedImage)
                    {
                        img = ImgAdornedTypeConvertor.CreateFrom(e.Object as AdornedImage);
                    }

                    if (img != null)
                    {
                        if (e.Message != null)
                        {
                            filename = e.Message;
                        }

                        // Vytvoreni adresare se prezentaci snimku
                        if (!Directory.Exists(path))
                        {
                            path.CreateDirectoryRecursively();
                        }

                        // Jmeno souboru s prezentaci snimku
                        var f = Path.Combine(path, string.Format("img_{0}.jpg", filename));

                        // Ulozeni snimku ve formatu JPG
                        img.Save(f);
                    }
                }
                // Only Info, Warning and Error messages are forwarded; other severities are
                // dropped.
                switch (e.Severity)
                {
                    case Severity.Info:
                        Log.Info(this, e.Message);
                        break;
                    case Severity.Warning:
                        Log.Warning(this, e.Message);
                        break;
                    case Severity.Error:
                        Log.Error(this, e.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(this, "Error logging object (probably image)", ex);
            }
        }
    }
}
