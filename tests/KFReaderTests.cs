using GlobalPackage;
using KFReaderPackage;
using Xunit;

namespace Aufit.Tests
{
    public class KFReaderTests
    {
        [Fact]
        public void EveryBlockKindReadsBackIntoTheDisk()
        {
            // The raw blocks add no flux value, as the six values read back show. 0x10050 carries
            // 0x10000 through an overflow block.
            string path = new StreamFile()
                .Info("name=KryoFlux DiskSystem, sck=24000000.5, ick=3000000.0625")
                .StreamInfo()
                .Index(10)
                .Flux(0x20)                         // Flux1
                .Raw(0x08).Raw(0x09, 0).Raw(0x0A, 0, 0)
                .Flux(0x345)                        // Flux2
                .Flux(0x1234)                       // Flux3
                .Index(7)
                .Flux(0x10050)                      // Ovl16 + Flux1
                .StreamInfo()
                .Flux(0x40)
                .Index(3)
                .Flux(0x60)
                .End()
                .Save();

            Global.resetDisk();
            Assert.True(ProcessStream.readStreamTrack(path, 3, 1));

            Global.DiskTrack dt = Global.Disk[3, 1];
            Assert.Equal(new[] { 0x20, 0x345, 0x1234, 0x10050, 0x40, 0x60 }, dt.fluxData.fluxValue);
            Assert.Equal(6, dt.fluxData.fluxCount);
            Assert.Equal(0x20, dt.fluxData.fluxMin);
            Assert.Equal(0x10050, dt.fluxData.fluxMax);
            // The sample clock comes from the sck field of the Info block.
            Assert.Equal(24000000.5, Global.SampleClock);
            Assert.Equal(2, dt.revData.Length);
            // A revolution starts at the first flux after its index. 0x60 follows the last index,
            // so it falls in no revolution.
            Assert.Equal(new[] { 0, 3 }, new[] { dt.revData[0].fluxIndex, dt.revData[1].fluxIndex });
            Assert.Equal(new[] { 3, 2 }, new[] { dt.revData[0].fluxCount, dt.revData[1].fluxCount });
            Assert.Equal(new[] { 10, 7 }, new[] { dt.revData[0].indexTimePosition, dt.revData[1].indexTimePosition });
            // The time is the flux sum minus the start index position plus the end one: 32 + 837 +
            // 4660 − 10 + 7 = 5526.
            Assert.Equal(0x20 + 0x345 + 0x1234 - 10 + 7, dt.revData[0].revolutionTime);
            // Likewise 65616 + 64 − 7 + 3 = 65676.
            Assert.Equal(0x10050 + 0x40 - 7 + 3, dt.revData[1].revolutionTime);
        }

        [Theory]
        [InlineData(StreamStatus.sdsReadError)]
        [InlineData(StreamStatus.sdsMissingData)]
        [InlineData(StreamStatus.sdsInvalidOOB)]
        [InlineData(StreamStatus.sdsWrongPosition)]
        [InlineData(StreamStatus.sdsDevBuffer)]
        [InlineData(StreamStatus.sdsDevIndex)]
        [InlineData(StreamStatus.sdsMissingEnd)]
        [InlineData(StreamStatus.sdsIndexReference)]
        [InlineData(StreamStatus.sdsMissingIndex)]
        public void EachFaultGivesItsStatusAndLeavesTheTrackEmpty(StreamStatus fault)
        {
            StreamFile sf = new StreamFile().Index(5).Flux(100).Flux(200);
            // Leaving out the second index gives sdsMissingIndex.
            if (fault != StreamStatus.sdsMissingIndex)
                sf.Index(5);
            sf.Flux(300);
            if (fault == StreamStatus.sdsInvalidOOB)
                sf.Oob(1, 0, 0, 0, 0);
            if (fault == StreamStatus.sdsWrongPosition)
                sf.StreamInfo(2);
            if (fault == StreamStatus.sdsIndexReference)
                sf.Index(5, 100);
            if (fault != StreamStatus.sdsMissingEnd)
                sf.End(fault == StreamStatus.sdsDevBuffer ? 1 : fault == StreamStatus.sdsDevIndex ? 2 : 0);
            if (fault == StreamStatus.sdsMissingData)
                sf.Raw(0x0C, 0x01);
            string path = fault == StreamStatus.sdsReadError ? StreamFile.TempPath() : sf.Save(fault != StreamStatus.sdsMissingData);

            Assert.Equal(fault, new KFReader().readStream(path));

            Global.resetDisk();
            // fluxData is set first so the null check shows that a failed read clears it.
            Global.Disk[0, 0].fluxData = new FluxData();
            Assert.False(ProcessStream.readStreamTrack(path, 0, 0));
            Assert.Null(Global.Disk[0, 0].fluxData);
        }
    }
}
