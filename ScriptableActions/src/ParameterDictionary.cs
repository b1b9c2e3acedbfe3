using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Collections;

namespace ScriptableActions
{
    /// <summary>
    /// Handles dictionary of strings.
    /// Supposed to be used with a command string to handle the command's parameters.
    /// The string can be easily built with parameters=value pairs separated with space 
    /// or can be built from key/parameter pairs in a dictionary.
    /// </summary>
    public class ParameterDictionary
    {
        private static readonly char[] ARRAY_BRACKETS = { '{', '}' };
        private static readonly char[] ARRAY_SEPARATOR = { ',' };
        private static readonly char[] DOUBLE_QUOTE = { '"' };
        /// <summary>
        /// Keys are stored as written and are looked up without regard to case.
        /// </summary>
        private readonly Dictionary<string, string> _parameterValues;

        /// <summary>
        /// Parses the string and creates a dictionary out of it.
        /// The string needs to have a format:
        /// param1=value1 param2 = value2 param3= value3 param4 ={ value4 , "value 4,4", "value 4,5"} param5= value5
        /// param1 = value1, param2 = value2, param3 = value3, param4 = {value4, value 4,4, value 4,5}, param5 = value5
        /// </summary>
        /// <param name="parameters"></param>
        public ParameterDictionary(string parameters)
        {
            _parameterValues = ParseParameters(parameters);
        }

        /// <summary>
        /// Returns the value string at the specified position. Normally useful when the dictionary is created
        /// from string that doesn't have key names, but rather just a list of values (like replacing the existing constructor functionality)
        /// </summary>
        /// <param name="position">The index where the string can be found</param>
        /// <returns></returns>
        public string GetValueStringAt(int position)
        {
            if (position < 0 || position >= _parameterValues.Count)
            {
                return null;
            }

            // Relies on Dictionary enumeration order matching insertion order. That holds only
            // while no entry has been removed, and ParseParameters removes duplicate keys before
            // re-adding them.
            return _parameterValues.Values.ElementAt(position);
        }

        public bool TryGetString(string key, out string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                value = null;
                return false;
            }

            key = key.Trim().ToLowerInvariant();
            return _parameterValues.TryGetValue(key, out value);
        }

        public bool TryGetInt(string key, out int value)
        {
            value = 0;

            string strVal;
            // Uses current-culture parsing, so decimal and number formats depend on the machine
            // locale.
            return (TryGetString(key, out strVal) && int.TryParse(strVal, out value));
        }

        public bool TryGetDouble(string key, out double value)
        {
            value = 0.0;

            string strVal;
            return (TryGetString(key, out strVal) && double.TryParse(strVal, out value));
        }

        public bool TryGetBool(string key, out bool value)
        {
            value = false;

            string strVal;
            return (TryGetString(key, out strVal) && bool.TryParse(strVal, out value));
        }


        public bool TryGetObject(string key, out object value)
        {
            value = null;

            string strVal;
            if (TryGetString(key, out strVal))
            {
                int intId;
                if (int.TryParse(strVal, out intId))
                {
                    value = IdHandler.GetObject(intId);
                    if (value == null)
                    {
                        value = IdHandler.GetObject(strVal);
                    }
                }
                else
                {
                    value = IdHandler.GetObject(strVal);
                }
            }

            return (value != null);
        }

        public bool TryGet<T>(string key, out T value) where T : class
        {
            value = null;

            object obj;
            if (TryGetObject(key, out obj))
            {
                value = obj as T;
            }

            return (value != null);
        }

        public T Get<T>(string key) where T : class
        {
            T value = null;

            object obj;
            if (TryGetObject(key, out obj))
            {
                value = obj as T;
            }

            return value;
        }

        public List<T> GetList<T>(string key) where T : class
        {
            List<T> result = null;
            string strVal;
            if (TryGetString(key, out strVal))
            {
                result = new List<T>();
                if(!string.IsNullOrEmpty(strVal))
                {
                    // Unlike ParseArray, items are neither trimmed nor decoded from quotes, so
                    // "{1, 2}" resolves " 2" as a name after its int parse. Items that do not
                    // resolve are dropped without notice.
                    strVal = strVal.Trim(ARRAY_BRACKETS);
                    string[] ids = strVal.Split(ARRAY_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);

                    T obj;
                    foreach (string id in ids)
                    {
                        int intId;
                        if (int.TryParse(id, out intId))
                        {
                            obj = IdHandler.GetObject(intId) as T;
                            if (obj == null)
                            {
                                obj = IdHandler.GetObject(id) as T;
                            }
                        }
                        else
                        {
                            obj = IdHandler.GetObject(id) as T;
                        }

                        if (obj != null)
                        {
                            result.Add(obj);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the type based on the string.
        /// Supports int, double, bool, string, enum and arrays of these.
        /// The other type is assumed to be an ID handled object and
        /// it is resolved by its name or ID.
        /// </summary>
        /// <param name="type">Type of the parameter.</param>
        /// <param name="stringValue">Parametre value as string.</param>
        /// <param name="value">Resulting object.</param>
        /// <returns></returns>
        public static bool ParseType(Type type, string stringValue, out object value)
        {
            bool result = false;
            value = null;
            if (type == typeof(int))
            {
                int intVal;
                result = int.TryParse(stringValue, out intVal);
                if (result)
                {
                    value = intVal;
                }
            }
            else if (type == typeof(double))
            {
                double doubleVal;
                result = double.TryParse(stringValue, out doubleVal);
                if (result)
                {
                    value = doubleVal;
                }
            }
            else if (type == typeof(bool))
            {
                bool boolVal;
                result = bool.TryParse(stringValue, out boolVal);
                if (result)
                {
                    value = boolVal;
                }
            }
            else if (type == typeof(string))
            {
                value = stringValue;
                result = true;
            }
            else if (type.IsEnum)
            {
                try
                {
                    // Case-insensitive parsing. Comma-separated names are combined as flags, and a
                    // null or unknown value leaves result false.
                    value = Enum.Parse(type, stringValue, true); // attempt to ignore case for value(s)
                    result = true;
                }
                catch
                {
                    // when this happens, result remains false and null is returned
                }
            }
            else if (type.IsArray)
            {
                // Elements that fail to parse are silently dropped, so "{1,x,3}" for int[] gives
                // [1,3] and the result is still true.
                string[] strElements = ParseArray(stringValue);
                Type elementType = type.GetElementType();
                int count = strElements.Length;
                ArrayList arrList = new ArrayList(count);
                for (int i = 0; i < count; ++i)
                {
                    object elementValue;
                    if (ParseType(elementType, strElements[i], out elementValue))
                    {
                        arrList.Add(elementValue);
                    }
                }

                //return an array of any array in the value
                value = arrList.ToArray(elementType);
                result = true;
            }
            else
            {
                // Any other type is resolved through the IdHandler registry, and the parsed value
                // is not checked to match the requested type.
                value = IdHandler.GetObjectByNameOrId(stringValue);
                result = (value != null);
            }

            return result;
        }

        public static string[] ParseArray(string strVal)
        {
            if (string.IsNullOrEmpty(strVal))
            {
                return new string[] { };
            }

            // Trim removes every leading and trailing brace, including those of nested arrays. The
            // split on commas skips commas inside quotes, so a quoted element stays whole.
            strVal = strVal.Trim(ARRAY_BRACKETS);

            string[] result = SplitArray(strVal);
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = result[i].Trim();

                if (IsQuoted(result[i]))
                {
                    result[i] = Decode(result[i].Trim(DOUBLE_QUOTE));
                }
            }

            return result;
        }

        private static string[] SplitArray(string value)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            foreach (char c in value)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }

                if (c == ARRAY_SEPARATOR[0] && !inQuotes)
                {
                    parts.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            parts.Add(sb.ToString());
            return parts.Where(p => p.Length > 0).ToArray();
        }

        /// <summary>
        /// Formats the action script based on the name of the action, argument names and values.
        /// The names and values need to be placed in the same order.
        /// </summary>
        /// <param name="actionName">Name of the action.</param>
        /// <param name="argumentNames">String array of argument names.</param>
        /// <param name="arguments">Array of arguments. Only as many arguments as there are names are formatted.</param>
        /// <returns>Formatted action script.</returns>
        public static string FormatScript(string actionName, string[] argumentNames, params object[] arguments)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(actionName);

            // Extra arguments beyond the names are ignored, and extra names beyond the arguments
            // are ignored too. A null argument throws at GetType.
            if (argumentNames != null && argumentNames.Length > 0 && arguments.Length > 0)
            {
                int count = argumentNames.Length;
                if (arguments.Length < count)
                {
                    count = arguments.Length;
                }

                object arg;
                string scriptValue;
                for (int i = 0; i < count; ++i)
                {
                    sb.Append(" ");
                    sb.Append(argumentNames[i]);
                    sb.Append("=");

                    arg = arguments[i];
                    IIdHandler idHandler = arg as IIdHandler;
                    if (idHandler != null)
                    {
                        scriptValue = FormatName(idHandler);
                    }
                    else
                    {
                        Type argType = arg.GetType();

                        //If argument is an enumerable list of any sort, format it as an array
                        IEnumerable enm = arg as IEnumerable;
                        if (enm != null && argType != typeof(string))
                        {
                            scriptValue = FormatArray(enm);
                        }
                        else
                        {
                            scriptValue = arg.ToString();
                            // HTML-encoding turns the inner quote into an entity, so the value can
                            // be wrapped in quotes. ParseParameters decodes quoted values.
                            if (ContainsChars(scriptValue, ' ', '"'))    // argument contains space or quote
                            {
                                scriptValue = Quote(Encode(scriptValue));
                            }
                        }
                    }

                    sb.Append(scriptValue);
                }
            }

            return sb.ToString();
        }

        public static string FormatArray(IEnumerable collection)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append('{');
            bool firstItem = true;
            IIdHandler idHandler;
            foreach (var item in collection)
            {
                if (!firstItem)
                {
                    sb.Append(',');
                }
                else
                {
                    firstItem = false;
                }

                idHandler = item as IIdHandler;
                if (idHandler != null)
                {
                    sb.Append(FormatName(idHandler));
                }
                else
                {
                    Type itemType = item.GetType();

                    //If item is an enumerable list of any sort, format it as an array
                    IEnumerable enm = item as IEnumerable;
                    if (enm != null && itemType != typeof(string))
                    {
                        sb.Append(FormatArray(enm));
                    }
                    else
                    {
                        var stringVal = item.ToString();

                        // Commas are also quoted inside arrays, so ParseArray keeps such an item
                        // whole.
                        if (ContainsChars(stringVal, ' ', '"', ','))    // argument contains space, quote or comma
                        {
                            stringVal = Quote(Encode(stringVal));
                        }

                        sb.Append(stringVal);
                    }
                }
            }
            sb.Append('}');

            return sb.ToString();
        }

        public static string FormatName(IIdHandler idHandler)
        {
            string scriptValue = idHandler.NameOrId;
            // Names never contain '"', because the Name setter replaces it, so plain quoting is
            // enough without encoding.
            if (ContainsSpace(scriptValue) && !IsQuoted(scriptValue))
            {
                scriptValue = Quote(scriptValue);
            }

            return scriptValue;
        }

        public static bool IsQuoted(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            if (value.Length < 2) return false;
            return (value[0] == '"') && (value[value.Length - 1] == '"');

        }

        public static bool ContainsChars(string value, params char[] chars)
        {
            if (string.IsNullOrEmpty(value)) return false;

            foreach (char c in chars)
            {
                if (value.IndexOf(c) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsSpace(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return (value.IndexOf(' ') >= 0);
        }

        public static bool ContainsQuote(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return (value.IndexOf('"') >= 0);
        }

        public static bool ContainsComma(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return (value.IndexOf(',') >= 0);
        }


        public static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";

            return "\"" + value + "\"";
        }

        public static string Dequote(string value)
        {
            if (!IsQuoted(value)) return value;
            // Trim removes every surrounding quote character, not just one pair.
            return value.Trim('"');
        }

        public static Dictionary<string, string> ParseParameters(string parameters)
        {
            var keyValuePairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(parameters))
                return keyValuePairs;

            int pos = 0;    // position in the strig
            int parametersLen = parameters.Length;

            // start in state thst pending new parameter string
            ParseState state = ParseState.BeforeParameterName;

            // using StringBuilder assuming it would give some speed boost since we build strings char-by-char
            StringBuilder sb = null;
            
            string key = null;
            string value = null;
            char lookFor = ' ';
            bool isQuotedParameter = false;
            int unnamedParamterIndex = 0;

            while (pos < parametersLen)
            {
                char ch = parameters[pos++];

                switch (state)
                {
                    case ParseState.BeforeParameterName:
                        // Skipping empty spaces at the beginning.
                        if (ch == ' ')
                        {
                            continue;
                        }
                        else if (ch == '=')
                        {
                            // A bare '=' with no name receives a generated key "parameter0",
                            // "parameter1", and so on, numbered separately from named keys.
                            key = string.Format("parameter{0}",unnamedParamterIndex++);
                            state = ParseState.BeforeParameterValue;
                        }
                        else
                        {
                            sb = new StringBuilder();
                            sb.Append(ch);
                            state = ParseState.InParameterName;
                        }
                        break;

                    case ParseState.InParameterName:
                        // Parameter name is capped on either side
                        if (ch == ' ')
                        {
                            key = sb.ToString();
                            state = ParseState.BeforeEqSign;
                        }
                        else if (ch == '=')
                        {
                            key = sb.ToString();
                            state = ParseState.BeforeParameterValue;
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;

                    case ParseState.BeforeEqSign:
                        // Any character other than '=' here is ignored, so "a b=1" yields key "a"
                        // with value "1".
                        if (ch == '=')
                        {
                            state = ParseState.BeforeParameterValue;
                        }
                        // missing otherwise - skipping spaces before '='
                        break;

                    case ParseState.BeforeParameterValue:
                        // Skipping white spaces.
                        if (ch != ' ')
                        {
                            sb = new StringBuilder();
                            if (ch == '{')
                            {
                                // Parameter is a multi valued parameter.
                                lookFor = '}';
                            }
                            else if (ch == '"')
                            {
                                // Value is surrounded by double quotes.
                                lookFor = '"';
                                isQuotedParameter = true;
                            }
                            else
                            {
                                lookFor = ' ';
                                isQuotedParameter = false;
                                sb.Append(ch);
                            }
                            state = ParseState.InParameterValue;
                        }
                        break;

                    case ParseState.InParameterValue:
                        // Parameter value is capped by either white space or cap end.
                        if (ch == lookFor)
                        {
                            value = sb.ToString();
                            if (isQuotedParameter)
                            {
                                value = Decode(value);
                            }

                            // A repeated key keeps the last value, but moves it to the end of the
                            // positional order.
                            if (keyValuePairs.ContainsKey(key))
                            {
                                keyValuePairs.Remove(key);
                            }

                            keyValuePairs.Add(key, value);
                            state = ParseState.BeforeParameterName;
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                        break;

                } // switch state

            } // while string

            // Last parameter's value is capped by end of parameter string.
            if (state == ParseState.InParameterValue)
            {
                // An unterminated quoted value at the end of the string is not HTML-decoded,
                // unlike a terminated one.
                value = sb.ToString();
                if (keyValuePairs.ContainsKey(key))
                {
                    keyValuePairs.Remove(key);
                }

                keyValuePairs.Add(key, value);
            }

            return keyValuePairs;

        } // Parse parameters string

        public static string Encode(string value)
        {
            value = WebUtility.HtmlEncode(value);
            return value;
        }

        public static string Decode(string value)
        {
            value = WebUtility.HtmlDecode(value);
            return value;
        }


        private enum ParseState
        {
            BeforeParameterName,
            InParameterName,
            BeforeEqSign,
            BeforeParameterValue,
            InParameterValue
        }
    } // class ParameterDictionary
}
