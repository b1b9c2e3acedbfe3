/*
 * AddToCounter is a minimal undoable action whose effect shows in a static counter; the tests
 * drive an ActionManager with it through undo, redo, refusal, background and two-thread runs, and
 * creation from script text. Because the counter is shared, tests compare against its starting
 * value and use an amount of 0 where only the stacks or log matter.
 */
using ScriptableActions;
using Xunit;

namespace GradeDesign.Tests.ScriptableActions
{
    /// <summary>
    /// Adds an amount to a counter; undo takes it off again unless told to refuse.
    /// </summary>
    public class AddToCounter : UndoableAction
    {
        /// <summary>
        /// Static, so it accumulates across every test in the run.
        /// </summary>
        public static int Counter;
        private readonly int _amount;

        public AddToCounter(int amount)
        {
            _amount = amount;
            // This text is what the manager's log records, and what Action.CreateAction turns back
            // into an instance in the last test.
            _Script = "AddToCounter amount=" + amount;
        }

        public bool RefuseUndo { get; set; }

        public override bool Execute()
        {
            Counter += _amount;
            return true;
        }

        public override bool Undo()
        {
            // Refusing leaves the counter unchanged and reports failure to the manager.
            if (RefuseUndo) return false;
            Counter -= _amount;
            return true;
        }
    }

    public class ActionManagerTests
    {
        [Fact]
        public void ActionIsRunUndoneAndRedone()
        {
            var manager = new ActionManager();
            var start = AddToCounter.Counter;

            Assert.True(manager.Execute(new AddToCounter(5)));
            Assert.Equal(start + 5, AddToCounter.Counter);
            Assert.True(manager.Undo());
            Assert.Equal(start, AddToCounter.Counter);
            Assert.True(manager.CanRedo);
            Assert.True(manager.Redo());
            Assert.Equal(start + 5, AddToCounter.Counter);
            // The log keeps one entry per step, with undo and redo entries prefixed to the
            // action's script.
            Assert.Equal(new[] { "AddToCounter amount=5", "UNDO AddToCounter amount=5", "REDO AddToCounter amount=5" }, manager.ActionsLog);
        }

        [Fact]
        public void UndoWithNothingToUndoReturnsFalseAndARefusedUndoIsDropped()
        {
            var manager = new ActionManager();
            Assert.False(manager.Undo());

            manager.Execute(new AddToCounter(0) { RefuseUndo = true });
            // An attempted undo returns true even when the action refuses; it then leaves both stacks.
            Assert.True(manager.Undo());
            Assert.False(manager.CanUndo);
            Assert.False(manager.CanRedo);
            // Entry 0 is the original execute, so the undo entry is at index 1.
            Assert.Equal("UNDO skipped AddToCounter amount=0", manager.ActionsLog[1]);
        }

        [Fact]
        public void ABackgroundActionWithUndoDisabledIsNotUndoable()
        {
            var manager = new ActionManager();
            var done = new System.Threading.ManualResetEventSlim();

            manager.ExecuteAsync(new AddToCounter(0) { UndoEnabled = false }, (s, e) => done.Set(), null);

            Assert.True(done.Wait(10000));
            Assert.False(manager.CanUndo);
        }

        [Fact]
        public void ActionsExecutedFromTwoThreadsAreAllRecorded()
        {
            var manager = new ActionManager();
            const int perThread = 20000;
            void run()
            {
                for (int i = 0; i < perThread; i++)
                    manager.Execute(new AddToCounter(0));
            }

            var model = new System.Threading.Thread(run);
            model.Start();
            run();
            model.Join();

            // Two threads of 20000 each are expected to give 40000 entries, one per execute.
            Assert.Equal(2 * perThread, manager.ActionsLog.Count);
            int undone = 0;
            while (manager.Undo()) undone++;
            Assert.Equal(2 * perThread, undone);
        }

        [Fact]
        public void ActionIsCreatedFromItsScriptInAnotherLoadedAssembly()
        {
            // The namespace of AddToCounter is passed so the name leading the script can be
            // matched to this class; the counter rising by 7 shows amount=7 was applied.
            var action = Action.CreateAction("AddToCounter amount=7", null, typeof(AddToCounter).Namespace);

            var start = AddToCounter.Counter;
            Assert.IsType<AddToCounter>(action);
            action.Execute();
            Assert.Equal(start + 7, AddToCounter.Counter);
        }
    }
}
