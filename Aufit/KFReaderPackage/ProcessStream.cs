/*
 * Loads one KryoFlux stream file into Global.Disk for a given track and side: the raw flux timings
 * and their extremes, the reader's sample clock, and one RevData per complete revolution between
 * consecutive index pulses. On failure the slot's fluxData becomes null, which makes
 * computeHistogram and mfmDecode return early; revData is left as it was. readStreamTrackAsync
 * runs the same load as a thread-pool task.
 */
using System;
using System.Threading.Tasks;

// This class reads the flux file of a track and side into the Global.disk data array

namespace KFReaderPackage
{
    public class ProcessStream
    {
        public static bool readStreamTrack(string name, int track, int side)
        {
            KFReader kfr = new KFReader();
            StreamStatus ss = kfr.readStream(name);
            if (ss == StreamStatus.sdsOk)
            {
                GlobalPackage.Global.Disk[track, side].fluxData = new GlobalPackage.FluxData();
                GlobalPackage.Global.Disk[track, side].fluxData.fluxValue = kfr.FluxValues;
                GlobalPackage.Global.Disk[track, side].fluxData.fluxCount = kfr.FluxCount;
                GlobalPackage.Global.Disk[track, side].fluxData.fluxMax = kfr.StreamStat.fluxMax;
                GlobalPackage.Global.Disk[track, side].fluxData.fluxMin = kfr.StreamStat.fluxMin;
                // SampleClock is a single global, so sampleToTiming uses the clock of the last
                // file read for every track.
                GlobalPackage.Global.SampleClock = kfr.SampleClock;
                // Write Revolution data without last one (not a complete revolution).
                GlobalPackage.Global.Disk[track, side].revData = new GlobalPackage.RevData[kfr.IndexCount - 1];
                for (int i = 0; i < kfr.IndexCount-1; i++)
                {
                    // Revolution i runs from index pulse i to i+1: with index flux positions 0,
                    // 40000 and 80100, rev 1 has 40000 fluxes from index 0 and rev 2 has 40100
                    // from index 40000.
                    GlobalPackage.Global.Disk[track, side].revData[i].revolutionTime = kfr.Indexes[i+1].indexTime;
                    GlobalPackage.Global.Disk[track, side].revData[i].fluxCount =  kfr.Indexes[i + 1].fluxPosition - kfr.Indexes[i].fluxPosition;
                    GlobalPackage.Global.Disk[track, side].revData[i].indexTimePosition = kfr.Indexes[i].preIndexTime;
                    GlobalPackage.Global.Disk[track, side].revData[i].fluxIndex = kfr.Indexes[i].fluxPosition;
                }
                return true;
            }
            else
            {
                GlobalPackage.Global.Disk[track, side].fluxData = null;
                return false;
            }
        }

        public static async Task<bool> readStreamTrackAsync(string name, int track, int side)
        {
            return await Task.Run(() => readStreamTrack(name, track, side));
        }
    }
}
