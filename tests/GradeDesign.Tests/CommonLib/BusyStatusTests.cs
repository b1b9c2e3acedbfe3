/*
 * Checks BusyStatus through one cancellable run and through nested runs. Start returns a
 * disposable scope. While a scope is open, the indicator shows and progress reports update it.
 * Cancel reaches both the scope's token and the shared token. The indicator is expected to stay on
 * until the outermost scope is disposed, and a later run must start with an uncancelled token.
 */
using System.ComponentModel;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class BusyStatusTests
    {
        [Fact]
        public void ProgressCancelAndFinishFollowOneRun()
        {
            var busy = new BusyStatus();
            using (var scope = busy.Start("Processing", isCancellable: true))
            {
                Assert.True(busy.ShowBusyIndicator);
                Assert.True(busy.AllowCancel);

                // Progress comes in through the handler as a BackgroundWorker-style
                // ProgressChangedEventArgs with a null sender: the percentage should land in the
                // progress value and the UserState in the indicator text.
                busy.ProgressChangedEventHandler(null, new ProgressChangedEventArgs(40, "Halfway"));
                Assert.Equal(40, busy.BusyIndicatorProgressValue);
                Assert.Equal("Halfway", busy.BusyIndicatorText);

                busy.Cancel();
                Assert.True(scope.Token.IsCancellationRequested);
                Assert.True(busy.CancellationToken.IsCancellationRequested);
                // After Cancel, this reports true, yet once the scope closes IsCancelled is
                // expected to read false again.
                Assert.True(busy.FinishAndReportIfCancelled());
            }

            Assert.False(busy.ShowBusyIndicator);
            Assert.False(busy.IsCancelled);

            // The next run gets a fresh token.
            using (busy.Start("Again"))
            {
                Assert.False(busy.CancellationToken.IsCancellationRequested);
            }
        }

        [Fact]
        public void NestedScopesKeepTheIndicatorUntilTheLastCloses()
        {
            var busy = new BusyStatus();
            // The outer scope is held without using, so it can be disposed only after the inner
            // one has closed.
            var outer = busy.Start("Outer");
            using (busy.Start("Inner"))
            {
            }
            Assert.True(busy.ShowBusyIndicator);
            outer.Dispose();
            Assert.False(busy.ShowBusyIndicator);
        }
    }
}
