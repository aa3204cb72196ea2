/*
 * Attributes that map model classes and their members for the library: a table for a class, a
 * reference to another table, an index, or an ignore flag on a property or field. All of them
 * share the abstract ZentarixAttribute base.
 */
using System;
using System.Globalization;

namespace Zentarix.Client
{
    /// <summary>
    /// The protected constructor means only derived attribute classes can be created.
    /// </summary>
    public abstract class ZentarixAttribute : Attribute
    {
        protected ZentarixAttribute()
        { }
    }

    /// <summary>
    ///     Maps a class to a table. TableName can be used to set the name of the table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : ZentarixAttribute
    {
        public string TableName { get; set; }

        /// <summary>
        /// This form leaves TableName null.
        /// </summary>
        public TableAttribute()
        {
        }

        public TableAttribute(string TableName)
        {
            this.TableName = TableName;
        }
    }

    /// <summary>
    ///     Tells the library to reference a class to a TableRef member. It creates a link between an attribute in on table and a row in another table.
    ///     Can be used with TableName to tell which table to join to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class TableRefAttribute : ZentarixAttribute
    {
        public string TableName { get; set; }

        /// <summary>
        /// The only constructor requires the name of the table to join to.
        /// </summary>
        public TableRefAttribute(string TableName)
        {
            this.TableName = TableName;
        }
    }

    /// <summary>
    ///     Use attribute to tell the library to use an index on a given member.
    /// </summary>
    [Serializable, AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class IndexAttribute : ZentarixAttribute
    {
        /// <summary>
        /// These public setters let an attribute usage override the defaults with named arguments,
        /// for example [Index(CaseSensitive = false)].
        /// </summary>
        public bool CaseSensitive { get; set; }
        public string Culture { get; set; }
        public int MaxKeySize { get; set; }

        /// <summary>
        /// The defaults are case-sensitive, a maximum key size of 128, and the current thread's
        /// culture. Because the culture is read when the attribute object is constructed, it
        /// depends on the thread that constructs it.
        /// </summary>
        public IndexAttribute()
        {
            this.CaseSensitive = true;
            this.Culture = CultureInfo.CurrentCulture.Name;
            this.MaxKeySize = 128;
        }
    }

    /// <summary>
    ///     Use to tell the library to ignore a given member.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class IgnoreAttribute : ZentarixAttribute
    {
        public IgnoreAttribute() { }
    }
}
