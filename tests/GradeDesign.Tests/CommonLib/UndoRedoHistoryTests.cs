/*
 * Checks UndoRedoHistory with a minimal state type implementing INotifyPropertyChanged and
 * ICloneable. After three pushes and one undo, a new push should replace only the undone third
 * entry. That leaves three entries, with the new one current and the second before it.
 */
using System;
using System.ComponentModel;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class UndoRedoHistoryTests
    {
        private class State : INotifyPropertyChanged, ICloneable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public object Clone() => new State();
        }

        [Fact]
        public void PushAfterOneUndoDropsOnlyTheRedoEntry()
        {
            var history = new UndoRedoHistory<State>(10);
            var first = new State();
            var second = new State();
            history.Push(first);
            history.Push(second);
            history.Push(new State());

            history.Undo();
            var newest = new State();
            history.Push(newest);

            Assert.Equal(3, history.Count);
            Assert.Same(newest, history.Current);
            Assert.Same(second, history.Previous);
        }
    }
}
