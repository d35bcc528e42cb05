using System.Collections.Generic;
using System.Text;
using System.Windows.Controls;
using GlobalPackage;
using WD1772Package;

namespace Aufit
{
    /// <summary>
    /// Turns what FDC.fdcAllRead found on a track into a report of what protects or damages it.
    /// </summary>
    public static class Protections
    {
        /// <summary>
        /// Adds the report of the track to infoBox (callers clear it where they want it empty).
        /// </summary>
        public static void checkProtection(int track, int side, TextBox infoBox)
        {
            // The text is appended, so earlier text stays.
            infoBox.AppendText(protectionReport(track, side));
        }

        /// <summary>
        /// The report checkProtection adds, without the info box; it sets hasProtection of a track
        /// read already.
        /// </summary>
        public static string protectionReport(int track, int side)
        {
            Global.DiskTrack dt = Global.Disk[track, side];
            string name = string.Format("Track {0:D2}.{1}", track, side);
            if (dt.fluxData == null)
                return name + ": no flux data\n";
            TrackContent tc = dt.trackContent;
            if (tc == null)
                return string.Format("{0}: {1} revolutions, not read yet\n", name, dt.revData.Length);

            List<string> lines = new List<string>();
            if (!tc.sectorInSeq)
                lines.Add("sectors out of sequence");
            if (!tc.sectorValidNumber)
                lines.Add("invalid sector numbers");
            if (!tc.sectorUnique)
                lines.Add("repeated sector numbers");
            if (!tc.sectorStandard)
                lines.Add("non-standard sector order");
            if (!tc.sectorStandardSize)
                lines.Add("non-standard sector size");
            if (tc.shortTrack)
                lines.Add(string.Format("short track ({0} bytes)", tc.byteCount));
            if (tc.longTrack)
                lines.Add(string.Format("long track ({0} bytes)", tc.byteCount));
            if (tc.incompleteTrack)
                lines.Add("ID field without data field");
            if (tc.dataOverIdx)
                lines.Add("data field over the index");
            if (tc.idOverIdx)
                lines.Add("ID field over the index");
            if (tc.dataBeyondIdx)
                lines.Add("data recorded beyond the index");
            if (tc.NFA > 0)
                lines.Add(string.Format("no flux area ({0} bytes)", tc.NFA));
            // Any track-level finding counts as protection.
            bool protection = lines.Count > 0;

            for (int i = 1; i < tc.sectors.Count; i++)
            {
                IDField id = tc.sectors[i].addr;
                SectorContent sc = FDC.findSectorContent(track, side, id.number, tc.sectors[i].startTime);
                List<string> faults = new List<string>();
                if (!tc.sectors[i].valid)
                    faults.Add("bad ID CRC");
                if (sc == null)
                    faults.Add("no data");
                else
                {
                    if (sc.dataBlock.crc != 0)
                        faults.Add("bad CRC");
                    if (!sc.sectHasData)
                        faults.Add("data cut short");
                    // A bad CRC alone may be damage; these are written on purpose.
                    int damage = faults.Count;
                    // Only the faults from here on set protection. A sector with no data, a bad ID
                    // CRC, a bad CRC or short data never sets it on its own.
                    if (sc.fuzzyMask != null)
                        faults.Add("fuzzy bits");
                    if (sc.sectorBadSync)
                        faults.Add("bad sync");
                    if (sc.sectorBadDataInGap)
                        faults.Add("data in gap");
                    // At most one clock finding is listed, and variation wins over fast or slow.
                    if (sc.sectorIntraVariation)
                        faults.Add("clock varies");
                    else if (sc.sectorOverClocked)
                        faults.Add("clock fast");
                    else if (sc.sectorUnderClocked)
                        faults.Add("clock slow");
                    protection |= faults.Count > damage;
                }
                if (faults.Count > 0)
                    lines.Add(string.Format("sector {0}: {1}", id.number, string.Join(", ", faults)));
            }
            tc.hasProtection = protection;

            StringBuilder report = new StringBuilder();
            // The count leaves out entry 0, which is not a sector.
            report.AppendFormat("{0}: {1} sectors, {2}\n", name, tc.sectors.Count - 1,
                protection ? "protected" : "no protection found");
            foreach (string line in lines)
                report.Append("    " + line + "\n");
            return report.ToString();
        }
    }
}
