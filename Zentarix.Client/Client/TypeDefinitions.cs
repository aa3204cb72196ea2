/*
 * Collects per-member schema instructions: add an index, remove an index, ignore a member, ignore
 * a type, or rename a member. Each kind goes into its own keyed collection, keyed by member name.
 * The public methods add one definition and return the same instance, so calls can be chained, for
 * example AddIndex("Name").IgnoreMember("Cache").
 */
using System;
using System.Collections.ObjectModel;


namespace Zentarix.Client
{
    /// <summary>
    /// Indexes definitions by MemberName, so adding a second definition with the same name to the
    /// same collection throws ArgumentException.
    /// </summary>
    internal class TypeDefinitionCollection : KeyedCollection<string, TypeDefinition>
    {
        protected override string GetKeyForItem(TypeDefinition item)
        {
            return item.MemberName;
        }
    }

    public class TypeDefinitions
    {
        /// <summary>
        /// The constructor creates all five collections, so the builder methods never meet a null
        /// collection.
        /// </summary>
        internal TypeDefinitionCollection addIndex, removeIndex, ignoreMember,
            ignoreType, renameMember;

        internal TypeDefinitions()
        {
            this.addIndex = new TypeDefinitionCollection();
            this.removeIndex = new TypeDefinitionCollection();
            this.ignoreMember = new TypeDefinitionCollection();
            this.ignoreType = new TypeDefinitionCollection();
            this.renameMember = new TypeDefinitionCollection();
        }

        public TypeDefinitions AddIndex(string memberName)
        {
            this.addIndex.Add(new TypeDefinition.AddIndex() { MemberName = memberName });
            return this;
        }

        public TypeDefinitions RemoveIndex(string memberName)
        {
            this.removeIndex.Add(new TypeDefinition.RemoveIndex() { MemberName = memberName });
            return this;
        }

        public TypeDefinitions IgnoreMember(string memberName)
        {
            this.ignoreMember.Add(new TypeDefinition.IgnoreMember() { MemberName = memberName });
            return this;
        }

        private TypeDefinitions IgnoreType(Type type)
        {
            // Only the type is set here, so MemberName stays null, and the collection keeps the
            // entry without indexing it by key.
            this.ignoreType.Add(new TypeDefinition.IgnoreType() { type = type });
            return this;
        }

        /// <summary>
        /// The entry is keyed by the new name, memberName, while oldMemberName records the name the
        /// member had before.
        /// </summary>
        public TypeDefinitions RenameMember(string memberName, string oldMemberName)
        {
            this.renameMember.Add(new TypeDefinition.RenameMember() { MemberName = memberName, MemberOldName = oldMemberName });
            return this;
        }
    }

    /// <summary>
    /// Base of the definition records; IgnoreType adds a Type, RenameMember adds the old name, and
    /// the other kinds carry only their kind.
    /// </summary>
    internal abstract class TypeDefinition
    {
        public string MemberName { get; set; }

        internal class IgnoreMember : TypeDefinition
        {
        }

        internal class IgnoreType : TypeDefinition
        {
            public Type type;
        }

        internal class RenameMember : TypeDefinition
        {
            public string MemberOldName { get; set; }
        }

        internal class AddIndex : TypeDefinition
        {
        }

        internal class RemoveIndex : TypeDefinition
        {
        }

        internal class RebuildIndexes : TypeDefinition
        {

        }
    }
}
