/*
 * Keeps a bounded, linear history of T snapshots for undo and redo. _items holds them oldest
 * first, and _stepsUndone counts how far back from the newest entry Current sits. Every change
 * ends in onChanged, which derives CanUndo, CanRedo and Current from those two fields and raises
 * OnChanged. Pushing an item, or editing one while undone, discards the redo entries, and the
 * oldest entry is dropped once capacity is reached. BeginTransaction and EndTransaction hold back
 * OnChanged between them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CommonLib.HelperCode
{
    public class UndoRedoHistory<T> : NotifyPropertyChanged where T : INotifyPropertyChanged, ICloneable, new()
    {
        public delegate void OnChangeDelegate(T current, UndoRedoHistoryEventArg arg);
        public event OnChangeDelegate OnChanged;
        private readonly ObservableCollection<T> _items = new ObservableCollection<T>();
        private int _stepsUndone;
        /// <summary>
        /// For example, with capacity 3, pushing A, B, C and then D leaves B, C, D.
        /// </summary>
        private int _capacity { get; set; }
        public int Count
        {
            get
            {
                return _items.Count;
            }
        }
        private readonly object _lockThis = new object();

        public UndoRedoHistory(int capacity = 2)
        {
            if (capacity < 2)
            {
                throw new ArgumentOutOfRangeException("Capacity need to be at least two for using undo");
            }

            _capacity = capacity;
            // With the list empty, this sets Current to default and both CanUndo and CanRedo to
            // false. No handler can be attached yet.
            onChanged(UndoRedoHistoryEventArg.Init);
        }

        public T _current;
        public T Current
        {
            get { return _current; }
            private set
            {
                if (Count <= 0 && value != null)
                {
                    Push(value);
                }
                else
                {
                    setValue(ref _current, value);
                }
            }
        }

        public T Previous
        {
            get
            {
                // With 3 items and nothing undone, this returns items[1]. After 2 undos the index
                // reaches 0, and default is returned because nothing lies before the oldest entry.
                if (_items.Count - 1 - _stepsUndone <= 0)
                {
                    return default;
                }

                return _items[_items.Count - 2 - _stepsUndone];
            }
        }

        public void Push(T item)
        {
            push(item, UndoRedoHistoryEventArg.CurrentChanged);
        }

        private void push(T item, UndoRedoHistoryEventArg arg = UndoRedoHistoryEventArg.CurrentChanged)
        {
            // Trims the redo entries. With 5 items and 2 undone, the last 2 are removed, so the
            // undone-to item is on top before the new one is added.
            while (_items.Count - 1 - _stepsUndone >= 0 && _stepsUndone > 0)
            {
                _items.RemoveAt(_items.Count - 1);
                _stepsUndone--;
            }

            _stepsUndone = 0;

            // At most one item is added per push, so evicting a single oldest entry keeps Count at
            // or below capacity.
            if (_capacity <= _items.Count)
            {
                _items.RemoveAt(0);
            }

            _items.Add(item);
            item.PropertyChanged += listItem_PropertyChanged;
            onChanged(arg);
        }

        /// <summary>
        /// Needs a non-null Current to clone. The copy becomes the newest entry, with the same
        /// content as the previous Current.
        /// </summary>
        public void CloneAddCurrent()
        {
            var clone = this.clone();
            push(clone, UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
        }

        public void AddEmpty()
        {
            push(new T(), UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
        }

        public bool _CanUndo;
        public bool CanUndo
        {
            get { return _CanUndo; }
            private set { setValue(ref _CanUndo, value); }
        }

        public bool _canRedo;
        public bool CanRedo
        {
            get { return _canRedo; }
            private set { setValue(ref _canRedo, value); }
        }

        public T Undo()
        {
            if (!CanUndo)
                throw new ArgumentOutOfRangeException("Undo stack is empty");
            _stepsUndone++;
            onChanged(UndoRedoHistoryEventArg.CurrentChanged);
            return Current;
        }

        public T Redo()
        {
            if (!CanRedo)
                throw new ArgumentOutOfRangeException("Redo stack is empty");
            _stepsUndone--;
            onChanged(UndoRedoHistoryEventArg.CurrentChanged);
            return Current;
        }

        /// <param name="keepCurrent">Turns out, you don't want current to ever be null.</param>
        public void Clear(bool keepCurrent = false)
        {
            // The clone is taken before clearing, because clone reads Current from the list that
            // is about to be emptied.
            T current = keepCurrent ? clone() : default;
            _stepsUndone = 0;
            _items.Clear();
            if (keepCurrent)
            {
                push(current, UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
            }
            else
            {
                onChanged(UndoRedoHistoryEventArg.Init);
            }
        }

        private void onChanged(UndoRedoHistoryEventArg arg)
        {
            // With 3 items, CanUndo is true after 0 or 1 undos and false after 2, when Current is
            // the oldest item. CanRedo is true whenever any step is undone.
            CanUndo = _stepsUndone < _items.Count - 1;
            CanRedo = _stepsUndone > 0;
            Current = _items.Count <= 0
                ? default
                : _items[_items.Count - 1 - _stepsUndone];

            // Current and the flags are already updated here; only the event is deferred until
            // EndTransaction.
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }

            OnChanged?.Invoke(Current, arg);
        }

        private void listItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Editing an item you have undone back to makes it the newest entry. The later entries
            // are dropped so redo cannot bring them back.
            if (CanRedo)
            {
                for (var i = _stepsUndone; i > 0; i--)
                {
                    _items.RemoveAt(_items.Count - 1);
                }

                _stepsUndone = 0;
            }

            onChanged(UndoRedoHistoryEventArg.CurrentPropertyChanged);
        }

        private T clone()
        {
            var heightCopy = (T)Current.Clone();

            return heightCopy;
        }

        private bool _transactionInProgress { get; set; }
        private bool _transactionChangedCollection { get; set; }

        public void BeginTransaction()
        {
            lock (_lockThis)
            {
                _transactionInProgress = true;
            }
        }

        public bool EndTransaction()
        {
            var result = false;

            if (!_transactionInProgress)
                throw new Exception("DEV ERROR: You should not be ending a transaction at this time because none are currently in process.");

            lock (_lockThis)
            {
                _transactionInProgress = false;
                if (_transactionChangedCollection)
                {
                    _transactionChangedCollection = false;
                    // A single notification is raised with CurrentChanged, whatever arguments the
                    // suppressed calls carried.
                    OnChanged?.Invoke(Current, UndoRedoHistoryEventArg.CurrentChanged);
                    result = true;
                }
            }

            return result;
        }
    }
}
