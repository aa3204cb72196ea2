using System;
using System.Collections.Generic;
using Zentarix.Common;
using Zentarix.Common.LogicalTable;

namespace Zentarix
{
namespace Client
{
    /// <summary>
    /// Class to hold a collection of query parameters
    /// </summary>
    public class Parameters
    {
        internal Dictionary<string, Parameter> paramList;
        private DB currentDb;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="db">Database to which the parameters belong</param>
        internal Parameters(DB db)
        {
            currentDb = db;
            paramList = new Dictionary<string, Parameter>();
        }

        /// <summary>
        /// Adds a new parameter to the collection of parameters
        /// </summary>
        /// <remarks>
        /// A parameter cannot be null
        /// </remarks>
        /// <param name="name">Parameter's name</param>
        /// <exception cref="ZentarixException">If there is a parameter with the given name already</exception>
        /// <exception cref="ZentarixException">If the parameter name is null</exception>
        /// <returns>Returns the parameter just created</returns>
        public Parameter Add(string name)
        {
            // Empty names are rejected as well as null ones.
            if (String.IsNullOrEmpty(name))
            {
                throw new ZentarixException(Text.NameIsNull);
            }

            if (paramList.ContainsKey(name))
            {
                throw new ZentarixException(String.Format(Text.Parameter0IsAlreadyInTheList, name));
            }

            Parameter param = new Parameter(currentDb, name);
            paramList.Add(name, param);
            return param;
        }

        /// <summary>
        /// Sets a parameter that is an array of values. If the parameter doesn't
        /// exist, it will be added to the collection
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="array">Parameter value as an array</param>
        /// <returns>Returns the parameter just modified o created</returns>
        public Parameter SetList(string name, Array array)
        {
            if (string.IsNullOrEmpty(name)) {
                throw new ZentarixException(Text.NameIsNull);
            }

            if (array==null) {
                throw new ZentarixException(Text.ArrayIsNull);
            }

            // Rejects values that are not arrays, and arrays whose elements are neither simple
            // types nor strings.
            Type type = array.GetType();

            if (!type.IsArray) {
                throw new ZentarixException(Text.ArrayMustBeAnArrayOfElementaryTypesOrStrings);
            }

            type = type.GetElementType();

            if (!ObjectAccessor.IsSimpleType(type) && type!=typeof(string)) {
                throw new ZentarixException(Text.ArrayMustBeAnArrayOfElementaryTypesOrStrings);
            }

            Parameter param = new Parameter(currentDb, name);

            param.SetValue(array);
            // String arrays are tagged as string lists and all other element types as simple
            // lists, which decides how ToParamList packs them.
            param.Type = type==typeof(string)?Common.LooseTypes.StringArray:Common.LooseTypes.SimpleArray;

            // Unlike AddList, an existing parameter with this name is replaced instead of raising
            // an error.
            if (paramList.ContainsKey(name)) {
                paramList[name] = param;
            } else {
                paramList.Add(name, param);
            }

            return param;
        }

        /// <summary>
        /// Adds a parameter that is an array of values.
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="array">Parameter value as an array</param>
        /// <returns>Returns the parameter just created</returns>
        public Parameter AddList(string name, Array array)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ZentarixException(Text.NameIsNull);
            }

            // The duplicate check runs before the array checks, so a taken name is reported even
            // when the array is null.
            if (paramList.ContainsKey(name))
            {
                throw new ZentarixException(String.Format(Text.Parameter0IsAlreadyInTheList, name));
            }

            if (array == null)
            {
                throw new ZentarixException(Text.ArrayIsNull);
            }

            Type type = array.GetType();

            if (!type.IsArray)
            {
                throw new ZentarixException(Text.ArrayMustBeAnArrayOfElementaryTypesOrStrings);
            }

            type = type.GetElementType();

            if (!ObjectAccessor.IsSimpleType(type) && type != typeof(string))
            {
                throw new ZentarixException(Text.ArrayMustBeAnArrayOfElementaryTypesOrStrings);
            }

            Parameter param = new Parameter(currentDb, name);

            param.SetValue(array);
            param.Type = type == typeof(string) ? Common.LooseTypes.StringArray : Common.LooseTypes.SimpleArray;
            paramList.Add(name, param);

            return param;
        }

        /// <summary>
        /// Deletes a parameter with the given name
        /// </summary>
        /// <param name="name">Parameter name</param>
        public void Delete(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ZentarixException(Text.NameIsNull);
            }

            // Deleting a name that is not present does nothing.
            if (paramList.ContainsKey(name))
            {
                paramList.Remove(name);
            }
        }

        /// <summary>
        /// Tells whether there is a parameter with the given name
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <returns>True if the parameter is in the collection</returns>
        public bool ContainsParameter(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ZentarixException(Text.NameIsNull);
            }

            return paramList.ContainsKey(name);
        }

        internal long GetUid(String name)
        {
            // Returns zero when the parameter is not an identifier; an unknown name throws from
            // the dictionary lookup.
            if (paramList[name].Type == Common.LooseTypes.Object)
            {
                return paramList[name].Uid;
            }

            return 0;
        }

        /// <summary>
        /// Gets and sets a parameter's value
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <returns>The value of the parameter</returns>
        public object this[string name]
        {
            // A missing name throws with the same error as a null name.
            get
            {
                if (name != null && paramList.ContainsKey(name))
                {
                    return paramList[name].Value;
                }

                throw new ZentarixException(Text.NameIsNull);
            }
            set
            {
                if (name == null)
                {
                    throw new ZentarixException(Text.ParameterNameCannotBeNull);
                }

                // Assigning to an unknown name creates the parameter through Add.
                if (!paramList.ContainsKey(name))
                {
                    Add(name).Value = value;
                    return;
                }

                paramList[name].Value = value;
            }
        }

        /// <summary>
        /// Deletes all the parameters in the collection
        /// </summary>
        public void DeleteAll()
        {
            paramList.Clear();
        }

        internal byte[][] ToParamList()
        {
            List<byte[]> plist = new List<byte[]>();

            foreach (Parameter param in paramList.Values)
            {
                plist.Add(Common.Utils.CastToBytes(param.Name));
                plist.Add(Common.Utils.CastToBytes((int)param.Type));

                if (param.Value == null)
                {
                    plist.Add(null);
                    continue;
                }

                byte[] data = null;
                // The value is written under its DBTypes code, the one CastToBytes switches on.
                Type valueType = param.Value is Enum ? Enum.GetUnderlyingType(param.Value.GetType()) : param.Value.GetType();
                switch (param.Type)
                {
                    case LooseTypes.SimpleArray:
                        // Each entry is written as three slots in order: name bytes, the type as
                        // an int, then the value bytes, or null when the value is null.
                        data = ArrayParser.ParseSimpleArray((Array)param.Value);
                        break;

                    case LooseTypes.StringArray:
                        data = SerializationUtils.PackStrings((string[])param.Value);
                        break;

                    case LooseTypes.Object:
                        data = new byte[sizeof(long)];
                        Common.Utils.CastToBytes(param.Uid, data, 0);
                        break;

                    case LooseTypes.VariableType:
                        {
                            // The buffer holds two bytes per character, so "abc" takes six bytes.
                            int len = ((string)param.Value).Length * sizeof(char);
                            data = new byte[len];
                            Common.Utils.CastToBytes(param.Value, (int)Common.Utils.ToDBTypes(valueType), data, 0);
                        }
                        break;

                    default:
                        // DateTime, Guid and decimal values get a sixteen-byte buffer; every other
                        // scalar gets eight bytes, the size of a long.
                        if (param.Type == LooseTypes.DateTimeType || param.Type == LooseTypes.GuidType || param.Type == LooseTypes.DecimalType)
                        {
                            data = new byte[16];
                        }
                        else
                        {
                            data = new byte[sizeof(long)];
                        }
                        Common.Utils.CastToBytes(param.Value, (int)Common.Utils.ToDBTypes(valueType), data, 0);
                        break;
                }

                plist.Add(data);
            }

            return plist.ToArray();
        }

        internal Parameter GetParameter(string name)
        {
            if (!paramList.ContainsKey(name))
            {
                return null;
            }
            else
            {
                return paramList[name];
            }
        }

        /// <summary>
        /// Rebuilds parameters from the triples written by ToParamList; a null array gives an empty
        /// collection with no database attached.
        /// </summary>
        internal Parameters(byte[][] serializedData)
            : this((DB)null)
        {
            if (serializedData == null)
            {
                return;
            }

            // A length that is not a multiple of three cannot be split into name/type/value
            // triples.
            if ((serializedData.Length % 3) != 0)
            {
                throw new ZentarixException(Text.InconsistentDataToRestoreAParametersObject);
            }

            for (int i = 0; i < serializedData.Length; i += 3)
            {
                if (serializedData[i] == null || serializedData[i + 1] == null)
                {
                    throw new ZentarixException(Text.NameOrTypeOfParameterCannotBeNull);
                }

                string name = Common.Utils.CastToString(serializedData[i], 0);
                LooseTypes type = (LooseTypes)Common.Utils.CastToInt(serializedData[i + 1], 0);
                // Add throws on a repeated name, so duplicate names in the data fail the restore.
                Parameter param = Add(name);

                if (serializedData[i + 2] == null)
                {
                    param.Value = null;
                    continue;
                }

                // Restore the values

                switch (type)
                {
                    case LooseTypes.SimpleArray:
                        param.SetValue(ArrayParser.RestoreSimpleArray(serializedData[i + 2]));
                        param.Type = LooseTypes.SimpleArray;
                        break;

                    case LooseTypes.StringArray:
                        param.SetValue(SerializationUtils.UnpackStrings(serializedData[i + 2]));
                        param.Type = LooseTypes.StringArray;
                        break;

                    case LooseTypes.Object:
                        // Identifier values are read back as a long from offset zero, matching the
                        // eight bytes written for T_UID.
                        param.Uid = Common.Utils.CastToLong(serializedData[i + 2], 0);
                        break;

                    default:
                        param.Value = Common.Utils.CastFromBytesLT(serializedData[i + 2], type);
                        break;
                }

            }
        }
    }
}
}
