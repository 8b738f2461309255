/*
 * Holds a set of energy levels with one reference index, per-energy corrections and the reference
 * optical settings, and renders them as text: a readable energy list, the energies in permuted
 * order, and CSV lines. EnergyLevels must be set before NumberOfEnergies or any text method is
 * used, since they all read its length. ExportCSV reads one correction per energy, so Corrections
 * needs at least as many entries as EnergyLevels.
 */
using System;
using Plugin.SEM.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.MEA
{
    public class EnergySettings
    {
        public EnergySettings()
        {
            OnlySelected = true; // list of energies will be stripped from not selected
        }

        public EnergyLevel[] EnergyLevels
        {
            get; set;
        }

        public int ReferenceEnergyIndex
        {
            get; set;
        }

        public int NumberOfEnergies
        {
            get
            {
                return EnergyLevels.Length;
            }
        }

        public RelativeOpticalSettings[] Corrections { get; set; }

        public AbsoluteOpticalSettings ReferenceEnergyOpticalSettings { get; set; } // optical settings in full-reference

        public AbsoluteOpticalSettings ReferenceEnergyOpticalSettingsHistory { get; set; } // a history of optical settings of the reference energy

        public int[] EnergyOrderingPermutation { get; set; }

        public bool IsCustom { get; set; }

        public Guid ReferencedTileLayerGuid { get; set; }

        public bool OnlySelected { get; set; }

        /// <summary>
        /// HV is printed with no decimals. Example: HVs 1000 and 2000 with reference index 0 give
        /// "1000 [0](ref.), 2000 [1]". The separator is left off after the last entry.
        /// </summary>
        public string EnergyListInfo() 
        {
            string info = "";
            for (int i = 0; i < EnergyLevels.Length; i++ )
            {
                var energyLevel = EnergyLevels[i];
                var inf = string.Format("{0:0} [{1}]", energyLevel.HV, i);
                if (i == ReferenceEnergyIndex)
                {
                    inf += "(ref.)";
                }
                if (i < EnergyLevels.Length - 1)
                {
                    inf += ", ";
                }

                info += inf;
            }

            return info;
        }
        
        /// <summary>
        /// Each permutation entry is an index into EnergyLevels and is printed with that level's
        /// HV. Unlike EnergyListInfo, every entry, the last included, ends in ", ".
        /// </summary>
        public string EnergyAligningOrderInfo()
        {
            string info = "";
            int[] order = EnergyOrderingPermutation;
            for (int i = 0; i < order.Length; i++)
            {
                var idx = order[i];
                var energyLevel = EnergyLevels[idx];
                var inf = string.Format("{0:0} [{1}], ", energyLevel.HV, idx);               

                info += inf;
            }

            return info;
        }

        /// <summary>
        /// Writes an optional header, then the reference settings record, then one correction
        /// record per energy, each ending in a newline. The final extra newline leaves a blank line
        /// after the block.
        /// </summary>
        public string ExportCSV(bool generateHeader)
        {
            var sep = Environment.NewLine;

            string record = "";

            if (generateHeader)
            {
                record += ReferenceEnergyOpticalSettings.MakeCSVHeader() + sep;
            }

            record += ReferenceEnergyOpticalSettings.MakeCSVRecord() + sep;

            for (int i = 0; i < NumberOfEnergies; i++)
            {
                record += Corrections[i].MakeCSVRecord() + sep;
            }

            record += sep;
            return record;
        }
    }
}
