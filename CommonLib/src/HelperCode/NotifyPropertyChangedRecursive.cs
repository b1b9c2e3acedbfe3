/*
 * Turns property and collection change events from anywhere below an object into one
 * PropertyChangedRecursive event that carries a dot-joined path. The non-generic class watches its
 * own public properties, and the generic one watches the public properties of an instance of T
 * handed to its constructor. Each constructor reads those properties by reflection and passes them
 * to subscribe. subscribe attaches one of two cached handlers, or a per-collection handler
 * recorded in _collectionListeners, and unsubscribe walks the same shapes to detach them. The
 * PropertyChanging handler keeps this graph current by detaching the old value and attaching the
 * new one on each setValue change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Helper for when you have a larger ViewModel that you want to be notified when a property changed - i.e.
    /// the property on a different node in the hierarchy.
    /// </summary>
    public interface INotifyPropertyChangedRecursive : INotifyPropertyChanged
    {
        /// <summary>
        /// Notifies when any property in this hierarchy changes on any node.
        /// </summary>
        event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;

        /// <summary>
        /// Whether or not property change events are currently suppressed.
        /// </summary>
        bool IsPropertyChangesSuppressed { get; }
    }

    /// <summary>
    /// Similar to base <seealso cref="INotifyPropertyChanged"/> but provides access to all child node changed events recursively.
    /// 
    /// The design choice is that only the "final" sub class implements this interface. Probably not a big deal to switch to change
    /// so each class does it (which may or may not have some subtle issues).
    /// </summary>
    public class NotifyPropertyChangedRecursive : NotifyPropertyChanged, 
                                                  INotifyPropertyChangedRecursive
    {
        /// <summary>
        /// Cached once per instance so the same delegate can later be removed with -=. A child that
        /// is itself recursive forwards its already-built path, and this handler puts this type's
        /// name in front of it.
        /// </summary>
        private readonly PropertyChangedRecursiveEventHandler _handlerPropertyChangedRecursive;
        private readonly PropertyChangedEventHandler _handlerPropertyChanged;

        public NotifyPropertyChangedRecursive()
        {
            // The runtime type, so a derived view model's own class name heads every path it
            // raises.
            var thisType = GetType();

            _handlerPropertyChangedRecursive = (sender, propertyNames) =>
            {
                invokePropertyChangedRecursive(sender, thisType.Name, propertyNames);
            };

            _handlerPropertyChanged = (sender, e) =>
            {
                invokePropertyChangedRecursive(sender, thisType.Name, e.PropertyName);
            };


            // This object is itself recursive, so subscribe hooks its own PropertyChangedRecursive
            // and returns. A change to Foo on class Vm is raised as 'Vm.Foo', fed back as
            // 'Vm.Vm.Foo', and stops there because that path contains '.Vm.'.
            subscribe(thisType, funcValueToSubscribeTo: () => this, propertyName: thisType.Name);

            // Runs inside the base constructor, after derived field initializers but before the
            // derived constructor body. Values that body assigns are therefore picked up only
            // through the PropertyChanging handler below, that is only when they are assigned with
            // setValue.
            foreach (var property in thisType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name != "Mock"))
            {
                try
                {
                    subscribe(property.PropertyType, funcValueToSubscribeTo: () => property.GetValue(this), propertyName: property.Name);
                }
                catch (Exception)
                {
                    /* do nothing - this only fails sometimes, likely when a property is dependent on a dispatcher that does not exist */
                }
            }
            // Each setValue change detaches the previous child and attaches the new one under the
            // same name. Both calls ignore values that do not notify, and subscribe ignores null.
            PropertyChanging += (propertyName, oldVal, newVal) =>
            {
                unsubscribe(oldVal, propertyName);
                subscribe(newVal, propertyName);
            };
            // Reports this object's own changes; for example, setting Name on class Vm raises
            // 'Vm.Name'.
            PropertyChanged += (sender, e) =>
            {
                invokePropertyChangedRecursive(sender, thisType.Name, e.PropertyName);
            };
        }

        public event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;

        #region Subscriptions

        /// <summary>
        /// Puts typeName in front of the path. Nothing is raised while changes are suppressed, when
        /// there are no listeners, or when the path already contains '.typeName.', which ends
        /// cycles through objects that reference each other or themselves.
        /// </summary>
        private void invokePropertyChangedRecursive(object sender, string typeName, string propertyNames)
        {
            if (!IsPropertyChangesSuppressed && PropertyChangedRecursive != null && (propertyNames == null || !propertyNames.Contains("." + typeName + ".")))
            {
                PropertyChangedRecursive?.Invoke(sender, typeName + "." + propertyNames);
            }
        }

        /// <summary>
        /// Mirrors subscribe. A recursive child loses only its recursive handler and stops there,
        /// and a plain notifier loses _handlerPropertyChanged. A collection loses the handler
        /// recorded for it and then each of its items in turn. Removing a handler that was never
        /// attached does nothing.
        /// </summary>
        private void unsubscribe(object oldVal, string propertyName)
        {
            if (oldVal is INotifyPropertyChangedRecursive pcRecursive)
            {
                pcRecursive.PropertyChangedRecursive -= _handlerPropertyChangedRecursive;
                return;
            }
            else if (oldVal is INotifyPropertyChanged pc)
            {
                pc.PropertyChanged -= _handlerPropertyChanged;
            }

            if (oldVal is INotifyCollectionChanged incc)
            {
                if (_collectionListeners.TryGetValue(incc, out var handler))
                {
                    incc.CollectionChanged -= handler;
                    _collectionListeners.Remove(incc);
                }

                if (oldVal is IEnumerable enmrbl)
                {
                    int i = 0;
                    foreach (object val in enmrbl)
                    {
                        unsubscribe(val, propertyName + $"[{i++}]");
                    }   
                }
            }
        }

        /// <summary>
        /// Uses the runtime type of the value, unlike the property walk, which uses declared types.
        /// </summary>
        private void subscribe(object valueToSubscribeTo, string propertyName)
        {
            if (valueToSubscribeTo != null)
            {
                subscribe(valueToSubscribeTo.GetType(), funcValueToSubscribeTo: () => valueToSubscribeTo, propertyName: propertyName);
            }
        }

        /// <summary>
        /// Remembers the exact handler made for each collection, keyed by the collection instance,
        /// so unsubscribe can detach it.
        /// </summary>
        private readonly Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler> _collectionListeners = new Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler>();
        
        
        // we need to allow this to work for `<T>` (i.e. we cast and pass along "TProp" for further processing)!!!!!!!
        private void subscribe(Type propertyType, Func<object> funcValueToSubscribeTo, string propertyName)
        {
            // KeyValuePair values and one- or two-item Tuple values are opened up, and each
            // component is subscribed on its own with its name in front, such as 'Key.Pair' and
            // 'Value.Pair'. Other generic types fall through to the test below.
            if (propertyType.IsGenericType)
            {
                var typeDef = propertyType.GetGenericTypeDefinition();
                if (typeDef == typeof(KeyValuePair<,>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Key").GetValue(result), propertyName: "Key." + propertyName);
                    subscribe(propertyType.GetProperty("Value").GetValue(result), propertyName: "Value." + propertyName);
                }
                else if (typeDef == typeof(Tuple<>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(result), propertyName: "Item1." + propertyName);
                }
                else if (typeDef == typeof(Tuple<,>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(result), propertyName: "Item1." + propertyName);
                    subscribe(propertyType.GetProperty("Item2").GetValue(result), propertyName: "Item2." + propertyName);
                }
            }

            // Tests the declared type, so the getter is called only for notifying types or the
            // pairs above. A property typed object that holds a notifier is never subscribed.
            if (typeof(INotifyPropertyChangedRecursive).IsAssignableFrom(propertyType) ||
                typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType) ||
                typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType))
            {
                var valueToSubscribeTo = funcValueToSubscribeTo();

                var thisName = GetType().Name;

                // A recursive child reports whole paths itself, so it gets only the recursive
                // handler and is not also treated as a collection.
                if (valueToSubscribeTo is INotifyPropertyChangedRecursive nprcValue)
                {
                    nprcValue.PropertyChangedRecursive += _handlerPropertyChangedRecursive;
                    return;
                }
                else if (valueToSubscribeTo is INotifyPropertyChanged npcValue)
                {
                    npcValue.PropertyChanged += _handlerPropertyChanged;
                }

                // The propertyName given to subscribe shows up in raised paths only here. A plain
                // child's path is just its own property name, so a change inside an item of Items
                // on class Vm arrives as 'Vm.Name', while adding an item raises 'Vm.Items'.
                if (valueToSubscribeTo is INotifyCollectionChanged inccVal)
                {
                    var handler = new NotifyCollectionChangedEventHandler((sender, e) =>
                    {
                        invokePropertyChangedRecursive(sender, thisName, propertyName);

                        // Null OldItems or NewItems, as in a Reset, count as empty. Items that
                        // arrive later are named with '[]' rather than an index.
                        foreach (var val in e.OldItems ?? new List<object>())
                        {
                            unsubscribe(val, propertyName: propertyName + "[]");
                        }

                        foreach (var val in e.NewItems ?? new List<object>())
                        {
                            subscribe(val, propertyName: propertyName + "[]");
                        }
                    });
                    inccVal.CollectionChanged += handler;

                    // Items already present are attached with indexed names such as 'Items[0]'.
                    if (inccVal is IEnumerable incc)
                    {
                        int i = 0;
                        foreach (var val in incc)
                        {
                            subscribe(val.GetType(), funcValueToSubscribeTo: () => val, propertyName: propertyName + $"[{i++}]");
                        }
                    }

                    // Add throws if this collection instance is already recorded, so a collection
                    // reachable under two names fails on its second subscription. In the
                    // constructor, that exception is swallowed by the catch.
                    _collectionListeners.Add(inccVal, handler);
                }
            }
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Clears the base events first, then the recursive subscribers. Once Disposed is set,
        /// further calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                base.Dispose(disposing);

                PropertyChangedRecursive = null;
                
                Disposed = true;
            }
        }
        #endregion
    }


    /// <summary>
    /// Similar to <see cref="NotifyPropertyChangedRecursive"/> except this listens to the instance of
    /// <typeparamref name="T"/> that is passed to the constructor rather than to itself. The public properties
    /// of <typeparamref name="T"/> are subscribed to unless the instance is enumerable.
    /// </summary>
    /// <typeparam name="T">The parent type that we will be wrapping with a notify property changed.</typeparam>
    public class NotifyPropertyChangedRecursive<T> : NotifyPropertyChanged,
                                                     INotifyPropertyChangedRecursive                                 
    {
        private readonly PropertyChangedRecursiveEventHandler _handlerPropertyChangedRecursive;
        private readonly PropertyChangedEventHandler _handlerPropertyChanged;

        /// <summary>
        /// Watches listenTo rather than itself. Paths start with the name of T as declared, not the
        /// runtime type of listenTo.
        /// </summary>
        public NotifyPropertyChangedRecursive(T listenTo)
        {
            var thisType = typeof(T);

            _handlerPropertyChangedRecursive = (sender, propertyNames) =>
            {
                invokePropertyChangedRecursive(sender, thisType.Name, propertyNames);
            };

            // Puts the sender's runtime type after T's name, so a change to Name on a plain child
            // of type Item under Settings arrives as 'Settings.Item.Name'.
            _handlerPropertyChanged = (sender, e) =>
            {
                invokePropertyChangedRecursive(sender, $"{thisType.Name}.{sender?.GetType()?.Name}", e.PropertyName);
            };

            // Hooks listenTo itself only when T as declared notifies or is a pair or tuple. The
            // properties below are walked either way, unless listenTo is enumerable.
            subscribe(thisType, funcValueToSubscribeTo: () => listenTo, propertyName: thisType.Name);

            // Enumerable instances are watched only through the subscribe call above. Their
            // properties are not walked, and this wrapper's own change events are not hooked.
            if (!(listenTo is IEnumerable))
            {
                foreach (var property in thisType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name != "Mock"))
                {
                    // Unlike the non-generic constructor there is no try/catch here, so a getter
                    // that throws escapes the constructor.
                    subscribe(property.PropertyType, funcValueToSubscribeTo: () => property.GetValue(listenTo), propertyName: property.Name);
                }

                // Reacts only to setValue calls on this wrapper itself. Property changes inside
                // listenTo reach _handlerPropertyChanged and are not re-subscribed here.
                PropertyChanging += (propertyName, oldVal, newVal) =>
                {
                    unsubscribe(oldVal, propertyName);
                    subscribe(newVal, propertyName);
                };
                PropertyChanged += (s, e) =>
                {
                    invokePropertyChangedRecursive(s, thisType.Name, propertyNames: e.PropertyName);
                };
            }
        }

        public event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;

        #region Subscriptions

        /// <summary>
        /// Same path building and cycle guard as the non-generic version, but
        /// IsPropertyChangesSuppressed is not checked here.
        /// </summary>
        private void invokePropertyChangedRecursive(object sender, string typeName, string propertyNames)
        {
            if (PropertyChangedRecursive != null && (propertyNames == null || !propertyNames.Contains("." + typeName + ".")))
            {
                PropertyChangedRecursive(sender, typeName + "." + propertyNames);
            }
        }

        /// <summary>
        /// Same detaching steps as the non-generic unsubscribe, using this instance's handlers and
        /// _collectionListeners.
        /// </summary>
        private void unsubscribe(object oldVal, string propertyName)
        {
            if (oldVal is INotifyPropertyChangedRecursive pcRecursive)
            {
                pcRecursive.PropertyChangedRecursive -= _handlerPropertyChangedRecursive;
                return;
            }
            else if (oldVal is INotifyPropertyChanged pc)
            {
                pc.PropertyChanged -= _handlerPropertyChanged;
            }

            if (oldVal is INotifyCollectionChanged incc)
            {
                if (_collectionListeners.TryGetValue(incc, out var handler))
                {
                    incc.CollectionChanged -= handler;
                    _collectionListeners.Remove(incc);
                }

                if (oldVal is IEnumerable enmrbl)
                {
                    int i = 0;
                    foreach (object val in enmrbl)
                    {
                        unsubscribe(val, propertyName + $"[{i++}]");
                    }
                }
            }
        }

        private void subscribe(object valueToSubscribeTo, string propertyName)
        {
            if (valueToSubscribeTo != null)
            {
                subscribe(valueToSubscribeTo.GetType(), funcValueToSubscribeTo: () => valueToSubscribeTo, propertyName: propertyName);
            }
        }

        private readonly Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler> _collectionListeners = new Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler>();


        // we need to allow this to work for `<T>` (i.e. we cast and pass along "TProp" for further processing)!!!!!!!
        private void subscribe(Type propertyType, Func<object> funcValueToSubscribeTo, string propertyName)
        {
            if (propertyType.IsGenericType)
            {
                var typeDef = propertyType.GetGenericTypeDefinition();
                if (typeDef == typeof(KeyValuePair<,>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Key").GetValue(result), propertyName: "Key." + propertyName);
                    subscribe(propertyType.GetProperty("Value").GetValue(result), propertyName: "Value." + propertyName);
                }
                else if (typeDef == typeof(Tuple<>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(result), propertyName: "Item1." + propertyName);
                }
                else if (typeDef == typeof(Tuple<,>))
                {
                    var result = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(result), propertyName: "Item1." + propertyName);
                    subscribe(propertyType.GetProperty("Item2").GetValue(result), propertyName: "Item2." + propertyName);
                }
            }

            if (typeof(INotifyPropertyChangedRecursive).IsAssignableFrom(propertyType) ||
                typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType) ||
                typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType))
            {
                var valueToSubscribeTo = funcValueToSubscribeTo();

                // Uses the collection's type name, not the wrapper's, so adding to an
                // ObservableCollection<Item> property named Items raises
                // 'ObservableCollection`1.Items'.
                var thisName = propertyType.Name;

                if (valueToSubscribeTo is INotifyPropertyChangedRecursive nprcValue)
                {
                    nprcValue.PropertyChangedRecursive += _handlerPropertyChangedRecursive;
                    return;
                }
                else if (valueToSubscribeTo is INotifyPropertyChanged npcValue)
                {
                    npcValue.PropertyChanged += _handlerPropertyChanged;
                }

                if (valueToSubscribeTo is INotifyCollectionChanged inccVal)
                {
                    var handler = new NotifyCollectionChangedEventHandler((sender, e) =>
                    {
                        invokePropertyChangedRecursive(sender, thisName, propertyName);

                        foreach (var val in e.OldItems ?? new List<object>())
                        {
                            unsubscribe(val, propertyName: propertyName + "[]");
                        }

                        foreach (var val in e.NewItems ?? new List<object>())
                        {
                            subscribe(val, propertyName: propertyName + "[]");
                        }
                    });
                    inccVal.CollectionChanged += handler;

                    if (inccVal is IEnumerable incc)
                    {
                        int i = 0;
                        foreach (var val in incc)
                        {
                            subscribe(val.GetType(), funcValueToSubscribeTo: () => val, propertyName: propertyName + $"[{i++}]");
                        }
                    }

                    // Throws if the same collection instance is recorded twice, and nothing in
                    // this class's constructor catches it.
                    _collectionListeners.Add(inccVal, handler);
                }
            }
        }
        #endregion
    }
}
