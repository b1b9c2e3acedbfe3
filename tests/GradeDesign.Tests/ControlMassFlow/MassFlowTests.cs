using System.Reflection;
using Xunit;

namespace GradeDesign.Tests.ControlMassFlow
{
    public class MassFlowTests
    {
        [Fact]
        public void WaterSpillsDownhillToACommonLevelAndKeepsItsVolume()
        {
            // Ground falling 1 m a cell to the east; 5 m of water on [2,2].
            var ground = new double[5, 5];
            var water = new double[5, 5];
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    ground[x, y] = 20 - x;
            water[2, 2] = 5;

            Assembly.Load("ControlMassFlow").GetType("ControlMassFlow.MassFlowStep")
                .GetMethod("spillWaterFromPixel", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { water, ground, 2, 2, -9999.0 });

            double total = 0;
            foreach (var depth in water)
                total += depth;
            Assert.Equal(5, total, 9);
            Assert.Equal(0, water[2, 2]);
            // Nothing goes up to column 1; the three cells below and the two beside fill to one
            // level, 18.4.
            for (int y = 1; y <= 3; y++)
            {
                Assert.Equal(0, water[1, y]);
                Assert.Equal(18.4, ground[3, y] + water[3, y], 9);
            }
            Assert.Equal(18.4, ground[2, 1] + water[2, 1], 9);
            Assert.Equal(18.4, ground[2, 3] + water[2, 3], 9);
        }
    }
}
