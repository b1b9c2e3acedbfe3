using System.Collections.Generic;
using CommonLib.Comms;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class Em38Mk2Tests
    {
        [Fact]
        public void FramesInSeparateChunksAreEachDecodedOnce()
        {
            var meter = new Em38Mk2();
            var readings = new List<double>();
            meter.Em38Mk2StringEvent += (s, frame) => readings.Add(frame.Reading1);

            // The first frame carries a 0x54 data byte, which must not start a frame once consumed.
            meter.AddData("54,00,80,00,80,00,80,00,80,00,01,00,54,00,FF,FF");
            meter.AddData("54,00,90,00,80,00,80,00,80,00,01,00,00,00,FF,FF");

            Assert.Equal(new[] { 0.0, 160.0 }, readings);
        }
    }
}
