/*
 * Checks that one $PDLM1 sentence given to DualEm21 raises exactly one DualEmPdlmString. Its time
 * 123456.50 should be reported as 123456, and the fields after it should be read as readings.
 */
using System.Collections.Generic;
using CommonLib.Comms;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class DualEm21Tests
    {
        [Fact]
        public void PdlmSentenceWithFractionalSecondsIsReported()
        {
            var sensor = new DualEm21();
            var readings = new List<DualEmString>();
            sensor.DualEmPdlmStringEvent += (s, reading) => readings.Add(reading);

            sensor.AddData("$PDLM1,123456.50,1.5,2.5,3.5,4.5*20\r\n");

            var reading1 = Assert.IsType<DualEmPdlmString>(Assert.Single(readings));
            Assert.Equal(123456, reading1.MessageTime);
            Assert.Equal(1.5, reading1.Reading1);
            Assert.Equal(4.5, reading1.Reading2Inphase);
        }
    }
}
