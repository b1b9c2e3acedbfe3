/*
 * Turns a script line such as "Move x=1" into an action instance, and names actions so they can be
 * turned back into scripts. CreateAction splits the line at its first space and prefixes the name
 * with the actions namespace. It then finds the type by reflection and builds it through a public
 * Create method if there is one, or else through a public constructor filled from the parsed
 * parameters. Name strips the same base namespace from the runtime type name, and FormatScript
 * starts the script with Name, so the script resolves back to the same type under the same base
 * namespace.
 */
using System;
using System.Xml.Serialization;
using System.Linq;
using System.Reflection;

namespace ScriptableActions
{
    /// <summary>
    /// Class that defines an action. The action is normally executed
    /// in its thread and it usually changes the data inside the model 
    /// that was created with the assumption that the changes are done
    /// by the UI thread. 
    /// The action has a mechanism for the communication with its primary
    /// thread in that it handles one-way communication via Notifications.
    /// </summary>
    public abstract class Action : IAction
    {
        [NonSerialized]
        protected string _Script = null;

        public bool ScriptLogEnabled { get; set; } = true;

        public bool InfoNotificationEnabled { get; set; } = true;

        public Action() { }

        public abstract bool Execute();

        /// <summary>
        /// The default ignores the worker; an action that needs progress reporting or cancellation
        /// through the worker overrides this.
        /// </summary>
        public virtual bool Execute(IWorker worker)
        {
            return Execute();
        }

        public virtual string FormatScript(string[] argumentNames, params object[] arguments)
        {
            return ParameterDictionary.FormatScript(Name, argumentNames, arguments);
        }

        private static readonly char[] DOT_CHAR = { '.' };

        public static Action CreateAction(string script, Assembly assembly)
        {
            return CreateAction(script, assembly, ActionsBaseNamespace);
        }

        /// <summary>
        /// Only the first space separates the name from the parameters: for "Move dx=5 dy=3" the
        /// name is "Move" and the parameters are "dx=5 dy=3". A null or empty script throws
        /// ArgumentNullException.
        /// </summary>
        public static Action CreateAction(string script, Assembly assembly, string actionsNamespace)
        {
            if (string.IsNullOrEmpty(script)) 
                throw new ArgumentNullException("script");

            string actionName = script;
            string actionParameters = null;
            script = script.TrimStart();
            int pos = script.IndexOf(' ');      // space should be sufficient for separation of action and parameters
            if (pos > 0)
            {
                actionName = script.Substring(0, pos);
                actionParameters = script.Substring(pos).TrimStart();
            }
            
            return CreateAction(actionName, actionParameters, assembly, actionsNamespace);
        }

        public static Action CreateAction(string name, string parametersString, Assembly assembly, string actionsNamespace)
        {
            string actionFullName;
            if (!string.IsNullOrEmpty(actionsNamespace))
            {
                // Trailing dots are dropped, so "Actions." and "Actions" both give "Actions.Move"
                // for the name "Move".
                actionsNamespace = actionsNamespace.TrimEnd(DOT_CHAR);
                actionFullName = actionsNamespace + "." + name;
            }
            else
                actionFullName = name;

            Type actionType;
            // Without an assembly, the loaded assemblies are searched too, since the actions live
            // in the assemblies that use this library.
            if (assembly == null)
                actionType = Type.GetType(actionFullName) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(actionFullName)).FirstOrDefault(t => t != null);
            else
                actionType = assembly.GetType(actionFullName);

            // The Create method is invoked with no target, so it must be static and take the raw
            // parameter string. Its result is cast to Action, which gives null if it returns
            // anything else.
            MethodInfo createActionMethod = actionType.GetMethod("Create");
            if (createActionMethod != null)
            {
                return createActionMethod.Invoke(null, new object[] { parametersString }) as Action;
            }

            return createAction(actionType, parametersString);      // Do default Create operation
        }

        private static Action createAction(Type actionType, string parameterString)
        {
            ParameterDictionary parameterDictionary = new ParameterDictionary(parameterString);

            ConstructorInfo[] constructors = actionType.GetConstructors();
            if (constructors == null || constructors.Length == 0)
            {
                return null;
            }

            // Whichever public constructor reflection lists first is used, and its parameters are
            // filled by position regardless of key names. For "x=1 y=2" and a constructor taking
            // (int x, int y), the arguments are 1 and 2.
            ConstructorInfo constructor = constructors[0];
            ParameterInfo[] parameters = constructor.GetParameters();
            int paramCount = parameters.Length;
            object[] argumentValues = new object[paramCount];

            for (int i = 0; i < paramCount; ++i)
            {
                Type paramType = parameters[i].ParameterType;
                string stringValue = parameterDictionary.GetValueStringAt(i);
                object value;
                // A value that fails to parse, or a position past the parsed values, leaves the
                // argument null.
                ParameterDictionary.ParseType(paramType, stringValue, out value);

                argumentValues[i] = value;
            }

            return constructor.Invoke(argumentValues) as Action;
        }

        private static string _actionsbasenamespace = "Actions";
        public static string ActionsBaseNamespace
        {
            get
            {
                // Trailing dots are stripped on every read, so Name and CreateAction see the same
                // form whatever was set.
                return _actionsbasenamespace.TrimEnd(DOT_CHAR);
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentNullException("ActionsBaseNamespace cannot be null/empty.");

                _actionsbasenamespace = value;
            }
        }

        public virtual string Script { get { return _Script; } }

        public virtual string Name
        {
            get
            {
                Type t = GetType();
                string actionName = t.Name;
                string actionsTypeName = t.FullName;

                int endNamespaceIndex = -1;
                // For the type "Actions.Edit.Move" with base "Actions", the index is 8 and Name is
                // "Edit.Move".
                if (actionsTypeName.StartsWith(ActionsBaseNamespace + "."))
                {
                    endNamespaceIndex = ActionsBaseNamespace.Length + 1;
                }
                else
                {
                    // For "App.Actions.Move", ".Actions." is found at 3, and adding 9 gives 12, so
                    // Name is "Move".
                    endNamespaceIndex = actionsTypeName.IndexOf("." + ActionsBaseNamespace + ".");
                    if (endNamespaceIndex >= 0)
                    {
                        endNamespaceIndex += ActionsBaseNamespace.Length + 2;
                    }
                }

                // When the base namespace is not found, the full type name is returned unchanged.
                if (endNamespaceIndex == -1 || endNamespaceIndex >= actionsTypeName.Length)
                {
                    return actionsTypeName;
                }

                return actionsTypeName.Substring(endNamespaceIndex);
            }
        }

        public object TargetCollection { get; protected set; }
        public object TargetItem { get; protected set; }
        public object TargetData { get; protected set; }
    } // class Action
}
