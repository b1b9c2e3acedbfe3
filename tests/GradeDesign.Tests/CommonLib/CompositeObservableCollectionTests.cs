/*
 * Checks that CompositeObservableCollection joins two observable lists into one list in order and
 * forwards their changes. First holds two items, so second's index 0 is combined index 2. Adding
 * at second's index 1 is therefore reported as an Add at 2 + 1 = 3. Writing composite[3] then
 * changes that item in second and is reported as a Replace at 3.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class CompositeObservableCollectionTests
    {
        [Fact]
        public void ChangesInALaterListAreForwardedAtCombinedIndices()
        {
            var first = new ObservableCollection<int> { 1, 2 };
            var second = new ObservableCollection<int> { 3 };
            var composite = new CompositeObservableCollection<int>();
            composite.Add(first, second);
            var events = new List<NotifyCollectionChangedEventArgs>();
            composite.CollectionChanged += (s, e) => events.Add(e);

            second.Add(4);
            composite[3] = 5;

            Assert.Equal(new[] { 1, 2, 3, 5 }, composite);
            Assert.Equal(2, events.Count);
            Assert.Equal(NotifyCollectionChangedAction.Add, events[0].Action);
            Assert.Equal(3, events[0].NewStartingIndex);
            Assert.Equal(NotifyCollectionChangedAction.Replace, events[1].Action);
            Assert.Equal(3, events[1].NewStartingIndex);
        }
    }
}
