using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ScriptableActions
{
    /// <summary>
    /// Provides support for ID and name for any object that will be inherited from it.
    /// Objects inheriting from this class will be automatically assigned an ID so they can be scriptable 
    /// and can ease the serialization/xml output (objects are referenced by their ID so they don't need
    /// to be replicated).
    /// </summary>
    [DataContract]
    public class IdHandler : IIdHandler
    {
        /// <summary>
        /// Process-wide registries shared by all instances. Every access except
        /// updateNewIdWithoutUpdateObject locks OBJECTS.
        /// </summary>
        private static readonly Dictionary<int, object> OBJECTS = new Dictionary<int, object>();
        private static readonly Dictionary<string, object> NAMEDOBJECTS = new Dictionary<string, object>();

        private int _id;

        private string _name;

        public IdHandler()
        {
            // Every instance is registered at construction with the lowest free id, so the
            // registry keeps a reference to each object until Reset.
            _id = AddObject(this);
        }

        [DataMember]
        public int Id
        {
            get { return _id; }

            set
            {
                if (_id != value)
                {
                    // If newId is already taken, the id stays unchanged but the renamed
                    // notification is still sent.
                    if (UpdateObject(this, _id, value))
                    {
                        _id = value;
                    }

                    Messaging.Notifier.System(Messaging.MessageSubtype.ObjectRenamed, this);
                }
            }
        }

        [DataMember]
        public string Name
        {
            get { return _name; }

            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Double quotes become single quotes, so a name cannot break the quoted script
                    // syntax.
                    value = value.Replace('"', '\'');
                }

                // Names are unique case-insensitively. Assigning a name already in use takes it
                // over from the other object without an error.
                UpdateObject(this, _name, value);
                _name = value;

                Messaging.Notifier.System(Messaging.MessageSubtype.ObjectRenamed, this);
            }
        }


        [XmlIgnore]
        public string NameOrId
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    return _id.ToString();
                }

                return _name;
            }
        }

        /// <summary>
        /// Linear scan for the lowest free id, starting at 0. It fills gaps left by removed ids and
        /// is O(n) in the number of registered ids.
        /// </summary>
        private static int getNextId()
        {
            int id = 0;
            for (; idExists(id); ++id) ;

            return id;
        }

        public bool IdExists()
        {
            return OBJECTS.ContainsKey(Id);
        }

        private static bool idExists(int id)
        {
            return OBJECTS.ContainsKey(id);
        }

        /// <summary>
        /// Resets all ID to the initial state. 
        /// </summary>
        public static void Reset()
        {
            lock (OBJECTS)
            {
                OBJECTS.Clear();
                NAMEDOBJECTS.Clear();
            }
        }

        /// <summary>
        /// Adds a new object to the list of resolved objects and returns its unique identifier.
        /// </summary>
        /// <param name="obj">Object to add to the list.</param>
        /// <returns></returns>
        public static int AddObject(object obj)
        {
            lock (OBJECTS)
            {
                int newID = getNextId();
                OBJECTS.Add(newID, obj);

                IdHandler idh = obj as IdHandler;
                if (idh != null)
                {
                    UpdateObject(obj, null, idh.Name);
                }

                return newID;
            }
        }

        /// <summary>
        /// Adds a new object to the list of resolved objects, with its ID set already.
        /// </summary>
        /// <param name="obj"></param>
        public static void AttachObject(IdHandler obj)
        {
            lock (OBJECTS)
            {
                // Throws ArgumentException if the object's id is already registered.
                OBJECTS.Add(obj.Id, obj);
                UpdateObject(obj, null, obj.Name);
            }
        }

        /// <summary>
        /// Gets a scripable object based on its unique ID. 
        /// </summary>
        /// <param name="id">Object's ID.</param>
        /// <returns>Scriptable object.</returns>
        public static object GetObject(int id)
        {
            lock (OBJECTS)
            {
                object obj;
                OBJECTS.TryGetValue(id, out obj);
                return obj;
            }
        }

        /// <summary>
        /// Gets a scriptable object based on its name.
        /// </summary>
        /// <param name="name">Name of the scriptable object.</param>
        /// <returns>Scriptable object.</returns>
        public static object GetObject(string name)
        {
            lock (OBJECTS)
            {
                // A null name returns null here, because Dictionary throws on a null key.
                if (name == null)
                {
                    return null;
                }

                if (!string.IsNullOrEmpty(name))
                {
                    name = name.ToLowerInvariant();
                }

                object result;
                NAMEDOBJECTS.TryGetValue(name, out result);

                return result;
            }
        }

        /// <summary>
        /// Gets either by ID, then by name if by id does not succeed.
        /// This is used to lookup objects by their name or ID when only the one parameter is provided.
        /// </summary>
        public static object GetObjectByNameOrId(string nameId)
        {
            lock (OBJECTS)
            {
                object result = null;
                int intId;
                // Numeric strings are tried as ids first, so an object named "5" is reachable by
                // name only when no object has id 5.
                if (int.TryParse(nameId, out intId))
                {
                    result = GetObject(intId);  // will be null if not found
                    if (result == null)
                    {
                        result = GetObject(nameId);
                    }
                }
                else
                {
                    result = GetObject(nameId);
                }

                return result;
            }
        }

        /// <summary>
        /// Updates object's ID in the lookup table.
        /// </summary>
        /// <param name="obj">Scriptable object to update.</param>
        /// <param name="oldId">Old ID.</param>
        /// <param name="newId">New ID.</param>
        public static bool UpdateObject(object obj, int oldId, int newId)
        {
            bool result = false;
            lock (OBJECTS)
            {
                // Fails without change if newId is already used. Otherwise the old entry is
                // removed and the object is stored under newId.
                if (!OBJECTS.ContainsKey(newId))
                {
                    OBJECTS.Remove(oldId);
                    OBJECTS.Remove(newId);
                    OBJECTS.Add(newId, obj);
                    result = true;
                }
            }
            return result;
        }

        public static void UpdateObject(object obj, string oldName, string newName)
        {
            lock (OBJECTS)
            {
                if (!string.IsNullOrEmpty(oldName))
                {
                    oldName = oldName.ToLowerInvariant();
                    object current;
                    if (NAMEDOBJECTS.TryGetValue(oldName, out current) && ReferenceEquals(current, obj))
                    {
                        NAMEDOBJECTS.Remove(oldName);
                    }
                }

                // Names are stored lower-cased, so lookups must lower-case too.
                if (!string.IsNullOrEmpty(newName))
                {
                    newName = newName.ToLowerInvariant();
                    NAMEDOBJECTS.Remove(newName);
                    NAMEDOBJECTS.Add(newName, obj);
                }
            }

        }

        /// <summary>
        /// This method does not lock OBJECTS, and it does not remove any previous id entry for this
        /// object.
        /// </summary>
        public void updateNewIdWithoutUpdateObject()
        {
            _id = getNextId();
            OBJECTS.Add(_id, this);
        }

    } // class IdHandler
}
