/*
 * Wraps a named value supplied to a LINQ query and classifies it whenever the value changes.
 * Assigning through the property or the constructor stores the value, maps its runtime type (or an
 * enum's underlying type) to a loose type, and, for values that map to Object, asks the database
 * for the object's uid.
 */
using System;
using Zentarix.Common;

namespace Zentarix.Client
{
    /// <summary>
    /// Represents a parameter used to supply parameters to LINQ queries
    /// </summary>
    public class Parameter
    {
        internal string Name { get; set; }
        internal LooseTypes Type { get; set; }
        internal DB db { get; set; }
        internal long Uid { get; set; }
        private object ovalue;

        public object Value
        {
            get
            {
                return ovalue;
            }
            set
            {
                SetValue(value);
            }
        }

        internal Parameter(DB db, string name):this(db,name,null)
        {            
        }

        /// <summary>
        /// A null or empty name throws before the value is stored or classified.
        /// </summary>
        internal Parameter(DB db, string name,object value)
        {
            this.db = db;
            if(String.IsNullOrEmpty(name)) {
                throw new ZentarixException(Text.TheParameterNameCannotBeNullOrEmpty);
            }
            Name = name;
            
            SetValue(value);            
        }

        /// <summary>
        /// Null is classified as Object with uid 0 and needs no database. A value that maps to
        /// Object needs a non-null db and a uid other than -1 from it, or it throws. Values that
        /// map to any other loose type leave Uid as it was.
        /// </summary>
        private void SetValue(object value)
        {
            this.ovalue = value;

            if (value == null)
            {
                Type = LooseTypes.Object;
                Uid = 0;
                return;
            }

            Type type = value.GetType();

            if (type.IsEnum)
            {
                // An enum is classified by its underlying type, so an enum backed by int is
                // treated like an int.
                Type = Common.LogicalTable.ObjectAccessor.GetLooseType(Enum.GetUnderlyingType(type));
            }
            else
            {
                Type = Common.LogicalTable.ObjectAccessor.GetLooseType(type);
            }

            if (Type == LooseTypes.Object)
            {                
                if (db == null)
                {
                    throw new ZentarixException(Text.CannotResolveObjectStateAsTheResolverIsNotAvailable);
                }
                long lUid = db.GetUid(value);
                if (lUid == -1)
                {
                    throw new ZentarixException(Text.ParameterValueIsAnObjectThatDoesnTOriginateFromDatabase);
                }
                                                
                Uid = lUid;
                
                
            }            
        }

        /// <summary>
        /// Chosen only when the argument's compile-time type is Array; it stores the array without
        /// touching Type or Uid. The Value setter always calls the object overload.
        /// </summary>
        internal void SetValue(Array array)
        {            
            ovalue = array;
        }
    }
}
