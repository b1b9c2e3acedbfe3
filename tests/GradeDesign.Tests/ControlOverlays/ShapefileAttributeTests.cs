using System.Data;
using ControlOverlays;
using Shapes;
using Xunit;

namespace GradeDesign.Tests.ControlOverlays
{
    // The attribute readers are static, so they run under Mono without an overlay.
    public class ShapefileAttributeTests
    {
        [Fact]
        public void AnEmptySymbolCellReadsAsTheDefaultSymbol()
        {
            var table = new DataTable();
            var column = table.Columns.Add("Symbol", typeof(int));
            var row = table.Rows.Add(System.DBNull.Value);

            Assert.Equal(PointTypes.Circle, Import.ReadSymbol(row, column));
        }
    }
}
