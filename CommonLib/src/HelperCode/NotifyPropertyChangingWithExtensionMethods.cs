using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CommonLib.HelperCode
{
    #region interfaces

    /// <summary>
    /// Doesn't do anything unless you use the extension methods (notably <see cref="NotifyPropertyChangingWithExtensionMethods.setValue{TProp}(INotifyPropertyChangingWithExtensionMethods, ref TProp, TProp, PropertyChangingEventHandler, PropertyChangedEventHandler, string, string[])"/>).
    /// The purpose of this is so that you can implement the <see cref="PropertyChanging"/> and <see cref="INotifyPropertyChanged.PropertyChanged"/> 
    /// for your given type, and the methods included will be available through the extension methods.
    /// </summary>
    public interface INotifyPropertyChangingWithExtensionMethods : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// If this is true, then all of the extension methods will refuse to raise events, regardless of the event being raised.
        /// </summary>
        bool IsPropertyChangesSuppressed { get; set; }

        /// <summary>
        /// Allows you to see the change being made and do something special. For instance if you want to disallow 
        /// someone from setting a specific field to null. This will be raised AFTER any guards in 
        /// <see cref="NotifyPropertyChangingWithExtensionMethods.setValue{TProp}(INotifyPropertyChangingWithExtensionMethods, ref TProp, TProp, PropertyChangingEventHandler, PropertyChangedEventHandler, string, string[])"/>
        /// are hit (i.e. if the value is already equal to the value it will not be raised). 
        /// </summary>
        event PropertyChangingEventHandler PropertyChanging;
    }

    /// <summary>
    /// Behaves just like <see cref="PropertyChangedEventHandler"/> but is raised before the property changes,
    /// and provides both the old and the new value.
    /// </summary>
    /// <param name="propertyName">The name of the property that is changing.</param>
    /// <param name="oldVal">The original value of that property.</param>
    /// <param name="newVal">The new value for that property (this is the value passed into the setter)</param>
    public delegate void PropertyChangingEventHandler(string propertyName,
                                                      object oldVal,
                                                      object newVal);
    #endregion
    
    /// <summary>
    /// Provides extension methods that are specifically designed to work with 
    /// <see cref="INotifyPropertyChangingWithExtensionMethods"/>.
    /// </summary>
    public static class NotifyPropertyChangingWithExtensionMethods
    {
        #region bool setValue<TProp>(...)

        public static bool setValue<TProp>(this INotifyPropertyChangingWithExtensionMethods source,
                                           ref TProp currentValue,
                                           TProp newValue,
                                           PropertyChangingEventHandler changingEvt,
                                           PropertyChangedEventHandler changedEvent,
                                           [CallerMemberName] string propName = null,
                                           params string[] dependents)
        {
            // object.Equals, so reference types compare with their own Equals override and a
            // null-to-null set counts as no change.
            if (!Equals(currentValue, newValue))
            {
                // Raised before the assignment, so handlers see the old value still in the field.
                // The value is assigned and true returned even when events are suppressed.
                onPropertyChanging(source, changingEvt, oldVal: currentValue, newVal: newValue, propertyName: propName);
                currentValue = newValue;
                onPropertyChanged(source, changedEvent, propName, dependents);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Despite the parameter name, true from equal() means "go ahead and set"; false leaves the
        /// field untouched and raises nothing.
        /// </summary>
        public static bool setValue<TProp>(this INotifyPropertyChangingWithExtensionMethods source,
                                           Func<bool> equal,
                                           ref TProp currentValue,
                                           TProp newValue,
                                           PropertyChangingEventHandler changingEvt,
                                           PropertyChangedEventHandler changedEvent,
                                           [CallerMemberName] string propName = null,
                                           params string[] dependents)
        {
            if (equal())
            {
                onPropertyChanging(source, changingEvt, oldVal: currentValue, newVal: newValue, propertyName: propName);
                currentValue = newValue;
                onPropertyChanged(source, changedEvent, propName: propName, dependents: dependents);
                return true;
            }
            return false;
        }

        #endregion

        #region PropertyChanging

        /// <summary>
        /// Raises the given <see cref="PropertyChangingEventHandler"/> unless the source has its property changes suppressed.
        /// When called from a thread other than the application's dispatcher thread, the event is raised
        /// asynchronously on the dispatcher.
        /// </summary>
        /// <typeparam name="T">The type for both the old and the new value.</typeparam>
        /// <param name="oldVal">The original property value.</param>
        /// <param name="newVal">The new value that is being saved to the property within this class.</param>
        /// <param name="propertyName">The name of the property that is changing (there is no reason to provide this unless you know it).</param>
        public static void onPropertyChanging<T>(this INotifyPropertyChangingWithExtensionMethods source,
                                                 PropertyChangingEventHandler changingEvt,
                                                 T oldVal,
                                                 T newVal,
                                                 [CallerMemberName] string propertyName = null)
        {
            // A null source, used for static properties, is never suppressed.
            if (source != null && source.IsPropertyChangesSuppressed) return;
            
            if (changingEvt != null)
            {
                if (uiDispatcher() is {} dispatcher)
                {
                    // Off the UI thread the event is queued and this returns at once, so the
                    // handler may run after the field has been assigned and after PropertyChanged
                    // has been queued.
                    if (System.Threading.Thread.CurrentThread != dispatcher.Thread)
                    {
                        dispatcher.InvokeAsync(() => changingEvt(propertyName, oldVal: oldVal, newVal: newVal));
                        return;
                    }
                }
                changingEvt(propertyName, oldVal: oldVal, newVal: newVal);
            }
        }

        #endregion

        // Kept apart so that the class loads where WPF's PresentationFramework does not (Mono).
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.Windows.Threading.Dispatcher uiDispatcher() => Application.Current?.Dispatcher;

        #region PropertyChanged
        
        /// <summary>
        /// Raises one PropertyChanged per name: the property first, then dependents in the given
        /// order, e.g. ("Width", "Area") gives two events.
        /// </summary>
        public static void onPropertyChanged(this INotifyPropertyChangingWithExtensionMethods source, 
                                             PropertyChangedEventHandler changedEvent,
                                             [CallerMemberName] string propName = null,
                                             params string[] dependents)
        {
            // A null source never suppresses; with no subscribers nothing is built or queued.
            if ((source?.IsPropertyChangesSuppressed ?? false) || changedEvent == null) return;

            // Lazily evaluated, but dependents is not changed here, so enumerating it later on the
            // dispatcher yields the same names.
            var propertyNames = new[] { propName }.Concat(dependents);
            if (changedEvent != null)
            {
                if (uiDispatcher() is { } dispatcher)
                {
                    if (System.Threading.Thread.CurrentThread != dispatcher.Thread)
                    {
                        dispatcher.InvokeAsync(() =>
                        {
                            foreach (var val in propertyNames)
                            {
                                changedEvent(source, new PropertyChangedEventArgs(val));
                            }
                        });
                        return;
                    }
                }
                foreach (var val in propertyNames)
                {
                    changedEvent(source, new PropertyChangedEventArgs(val));
                }
            }
        }

        #endregion

        #region SuppressPropertyChangeEvents

        /// <summary>
        /// This method is provided to allow you to suppress the PropertyChanging and PropertyChanged
        /// events from being raised inside of any function that has this usage:
        /// using (source.SuppressPropertyChangeEvents())
        /// { }
        /// This will allow you to run some set of code without any of these events being raised
        /// (which is not generally an intended usage).
        /// </summary>
        /// <returns></returns>
        public static IDisposable SuppressPropertyChangeEvents(this INotifyPropertyChangingWithExtensionMethods source)
        {
            // Nesting is rejected rather than counted, because the inner dispose would re-enable
            // events while the outer block is still running.
            if (source.IsPropertyChangesSuppressed)
                throw new InvalidOperationException("Somehow this was called when we had already disabled the change events.");

            source.IsPropertyChangesSuppressed = true;
            // Disposing the returned object more than once just sets the flag to false again.
            return new CallActionOnDispose(() => source.IsPropertyChangesSuppressed = false);
        }

        public class CallActionOnDispose : IDisposable
        {
            readonly Action _callback;

            public CallActionOnDispose(Action callback)
            {
                _callback = callback;
            }

            public void Dispose()
            {
                _callback();
            }
        }

        #endregion

    }
}
