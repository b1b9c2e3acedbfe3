using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlAccumulatedFlow
{
    public class AccumulatedFlowTests
    {
        // The editor runs the accumulation on a worker, forwarding its progress to the worker and
        // showing each report's text as the busy text: every report must carry a text.
        [Fact]
        public void TheToolsRunReportsItsProgressWithText()
        {
            var grid = new double[4, 5];
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 5; y++)
                    grid[x, y] = 5 - y;
            var surface = new RasterStoreFast { NullValue = -9999, Envelope = new Rect(0, 0, 8, 10), Grid = grid };
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            var reports = new List<ProgressChangedEventArgs>();
            worker.ProgressChanged += (s, e) => reports.Add(e);

            var result = AccumulatedFlow.Accumulate(surface, (_, e) => { worker.ReportProgress(e.ProgressPercentage, e.UserState); }, worker.GetCancellationToken());

            Assert.NotEmpty(reports);
            Assert.All(reports, r => Assert.False(string.IsNullOrEmpty(r.UserState?.ToString())));
            Assert.Equal(100, reports.Last().ProgressPercentage);
            Assert.Equal(5 * 4.0, result[0, 4]);
        }
    }
}
