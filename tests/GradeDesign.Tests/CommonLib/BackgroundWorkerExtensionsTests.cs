/*
 * Checks that the token GetCancellationToken gives for a BackgroundWorker gets signalled once
 * CancelAsync is called on that worker.
 */
using System.ComponentModel;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class BackgroundWorkerExtensionsTests
    {
        [Fact]
        public void CancellingTheWorkerSignalsItsToken()
        {
            // CancelAsync throws InvalidOperationException unless WorkerSupportsCancellation is
            // true.
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            var token = worker.GetCancellationToken();

            worker.CancelAsync();

            // Waits up to five seconds, so a token signalled a little after CancelAsync still
            // passes.
            Assert.True(token.WaitHandle.WaitOne(5000));
        }
    }
}
