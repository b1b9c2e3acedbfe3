using System; 
using System.ComponentModel; 
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helper to implement <see cref="INotifyPropertyChanged"/>.
    /// Besides <see cref="PropertyChanged"/> it provides a strongly typed <see cref="PropertyChanging"/> event
    /// that is raised before a value is changed.
    ///     
    /// This allows us to easily support our class behaving differently, for instance 
    /// if {Note: this is an abstract example} someone changes the `Phase` property of a 
    /// Chase (audio chase with cues) object that is currently playing, we might want to Stop the chase.
    /// Thus this event (and exposed methods) allows that functionality.
    /// </summary>
    public class NotifyPropertyChanged :
                 INotifyPropertyChangingWithExtensionMethods,
                 INotifyPropertyChanged,
                 INotifyPropertyChanging,
                 IDisposable
    {
        /// <summary>
        /// Read nowhere in this class; setting it does not by itself stop StaticPropertyChanging or
        /// StaticPropertyChanged from being raised.
        /// </summary>
        public static bool DisableStaticPropertyChangeEvents;

        #region bool setValue<TProp>(...)

        /// <summary>
        /// This method is used to set a value that raises the <see cref="PropertyChanging"/> and the 
        /// <see cref="PropertyChanged"/> events for the property name (and its dependents).
        /// 
        /// The events will not be raised if <see cref="IsPropertyChangesSuppressed"/> is true (though the value will still be updated).
        /// 
        /// 
        /// This is a replacement for every type:
        /// {
        ///     get => _prop;
        ///     set 
        ///     {
        ///         if (!Equals(_prop, value))
        ///         {
        ///             _prop = value;
        ///             onPropertyChanged();
        ///         }
        ///     }
        /// }
        /// 
        /// Put your code that should run prior to the member value being changed in the
        /// <see cref="PropertyChanging"/> event. That event will only be invoked if the value being set
        /// is actually different as well.
        /// 
        /// </summary>
        /// <typeparam name="TProp">The property type that might be changing.</typeparam>
        /// <param name="currentValue">The current value of the field.</param>
        /// <param name="newValue">The new value that we are setting the value to.</param>
        /// <param name="propName">The name of the property that we are setting (will be auto-populated by compiler).</param>
        /// <returns>True if the property has been changed, false otherwise. (For instance if they attempt to change to the same value)</returns>
        protected bool setValue<TProp>(   ref TProp currentValue,
                                          TProp newValue,
                                          [CallerMemberNameAttribute] string propName = null,
                                          params string[] dependents)
            => NotifyPropertyChangingWithExtensionMethods.setValue(this, ref currentValue, newValue,
                        changingEvt: PropertyChanging,
                        changedEvent: PropertyChanged,
                        propName: propName, dependents: dependents);
        
        /// <summary>
        /// This method is used to set a value that raises the <see cref="PropertyChanging"/> and the 
        /// <see cref="PropertyChanged"/> events for the property name (and its dependents).
        /// 
        /// The events will not be raised if <see cref="IsPropertyChangesSuppressed"/> is true (though the value will still be updated).
        /// 
        /// The value is only set (and the events only raised) if <paramref name="equal"/> returns true.
        /// 
        /// </summary>
        /// <typeparam name="TProp">The property type that might be changing.</typeparam>
        /// <param name="equal">Decides whether the value should be set.</param>
        /// <param name="currentValue">The current value of the field.</param>
        /// <param name="newValue">The new value that we are setting the value to.</param>
        /// <param name="propName">The name of the property that we are setting (will be auto-populated by compiler).</param>
        /// <returns>True if the property has been changed, false otherwise.</returns>
        protected bool setValue<TProp>(Func<bool> equal, 
                                       ref TProp currentValue,
                                       TProp newValue,
                                       [CallerMemberNameAttribute] string propName = null,
                                       params string[] dependents)
            => NotifyPropertyChangingWithExtensionMethods.setValue(this, equal, ref currentValue, newValue,
                        changingEvt: PropertyChanging,
                        changedEvent: PropertyChanged,
                        propName: propName, dependents: dependents);
        
        #endregion
        
        #region PropertyChanged (event) + IsPropertyChangesSuppressed + onPropertyChanged(...)

        /// <summary>
        /// This event is raised after a property had been changed. It is not raised while <see cref="IsPropertyChangesSuppressed"/> is true.
        /// The event is raised for the property itself and for the names of any dependent properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// This event is raised before a property has been changed. It is not raised while <see cref="IsPropertyChangesSuppressed"/> is true.
        /// 
        /// This event can be useful for when one state is changed in the class, and another should not be changed. Maybe you are playing a sound,
        /// and you do not want the user allowed to set it to stopped; they should be forced to go to some other state
        /// because the class has all sorts of other logic.
        /// 
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Whether or not changes to properties in this instance should send <see cref="PropertyChanged"/> events.
        /// i.e. if you were batch setting properties, then you could supress property changes until your done - at which point you would
        /// re-enable and process the property change.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public bool IsPropertyChangesSuppressed { get; set; } = false;

        /// <summary>
        /// Rather than always invoking the <see cref="PropertyChanged"/> event, we will invoke it that that following:
        ///     1) For the sender (we have the sender)
        ///     2) For any properties that the owner provides (we assume are dependent properties)
        /// >>>>If <see cref="IsPropertyChangesSuppressed"/> == True, this will do nothing.<<<<<
        /// </summary>
        protected void onPropertyChanged([CallerMemberName] string propName = null,
                                         params string[] dependents)
            => NotifyPropertyChangingWithExtensionMethods.onPropertyChanged(this, PropertyChanged, propName, dependents);

        #endregion

        #region PropertyChanged (event)

        /// <summary>
        /// This is the <see cref="PropertyChanged"/> variant that is static so that a property can raise a static event. Even though XAML won't
        /// bind to the property, it is convienent to have a Binding.
        /// </summary>
        /// <param name="currentValue">The current value of the field.</param>
        /// <param name="newValue">The new value that we are setting the value to.</param>
        /// <param name="propName">The name of the property that we are setting (will be auto-populated by compiler).</param>
        /// <returns>True if the property has been changed, false otherwise. (For instance if they attempt to change to the same value)</returns>
        protected static bool setStaticValue<TProp>(ref TProp currentValue,
                                                    TProp newValue,
                                                    [CallerMemberName] string propName = null,
                                                    params string[] dependents)
            => NotifyPropertyChangingWithExtensionMethods.setValue((INotifyPropertyChangingWithExtensionMethods)null, ref currentValue, newValue,
                        changingEvt: StaticPropertyChanging,
                        changedEvent: StaticPropertyChanged,
                        propName: propName, dependents: dependents);
        
        /// <summary>
        /// This is the <see cref="PropertyChanged"/> variant that is static so that a property can raise a static event. Even though XAML won't
        /// bind to the property, it is convienent to have a Binding.
        /// </summary>
        /// <param name="equal">Decides whether the value should be set.</param>
        /// <param name="currentValue">The current value of the field.</param>
        /// <param name="newValue">The new value that we are setting the value to.</param>
        /// <param name="propName">The name of the property that we are setting (will be auto-populated by compiler).</param>
        /// <returns>True if the property has been changed, false otherwise.</returns>
        protected static bool setStaticValue<TProp>(Func<bool> equal, 
                                                    ref TProp currentValue,
                                                    TProp newValue,
                                                    [CallerMemberName] string propName = null,                                                   
                                                    params string[] dependents)
            => NotifyPropertyChangingWithExtensionMethods.setValue((INotifyPropertyChangingWithExtensionMethods)null, equal, ref currentValue, newValue,
                        changingEvt: StaticPropertyChanging,
                        changedEvent: StaticPropertyChanged,
                        propName: propName,
                        dependents: dependents);

        /// <summary>
        /// Similar to <see cref="PropertyChanged"/> but designed for static properties. Threading concerns are left to the user.
        /// </summary>
        public static event PropertyChangedEventHandler StaticPropertyChanged;

        /// <summary>
        /// Similar to <see cref="PropertyChanging"/> but designed for static properties. Threading concerns are left to the user.
        /// </summary>
        public static event PropertyChangingEventHandler StaticPropertyChanging;

        #endregion


        #region IDisposable

        /// <summary>
        /// Public field rather than property, excluded from JSON and XML so serialising a
        /// view-model never writes or restores disposal state.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool Disposed = false;

        /// <summary>
        /// Guarded by Disposed so a second call is a no-op. Only the event fields are cleared;
        /// values this object subscribed to elsewhere are not detached here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Dropping every subscriber lets listeners be collected even if this object
                // outlives them, and no event is raised to them afterwards.
                PropertyChanged = null;
                PropertyChanging = null;

                // Set after clearing so a derived override that checks Disposed before calling
                // base still reaches this body.
                Disposed = true;
            }
        }

        public void Dispose()
        {
            // disposing is passed through but not inspected by this class; the same cleanup runs
            // either way.
            Dispose(disposing: true);
            // This class declares no finalizer, so this only spares derived types that add one
            // from running it after Dispose.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
