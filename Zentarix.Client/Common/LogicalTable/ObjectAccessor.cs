/*
 * Builds, per CLR type, three delegates by emitting IL with DynamicMethod, and caches them in an
 * ObjectAccessorList keyed by type. The serializer writes elementary members into a fixed byte
 * array at each member's offset, string members into a var array of byte arrays, and object
 * references and structures into an object array. The deserializer rebuilds an instance from the
 * fixed and var arrays, and the post-deserializer then assigns reference fields from an object
 * array. The list's indexer creates missing accessors through GetTypeAccessor and Initialize,
 * which parses the type with TypeParser before emitting code and building ClientTypeInfo. Static
 * loose-type helpers encode a single simple value into a fixed record plus a var slot, and decode
 * it back, using the shared pCastFunctions table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Zentarix.LogicalTable;

namespace Zentarix.Common.LogicalTable
{
    /// <summary>
    /// An objectAccessor contains the serializer, deserializer, and post-deserializer
    /// for a type.
    /// Specialized classes can be created inheriting this class for given types and
    /// can be cached in a data service object to avoid re-reflecting types.
    /// An accessor therefore could be shared by several objects of the same type.
    /// This works for serialization, but post-deserializer needs to be stateless to
    /// be re-used across different objects.
    /// </summary>
    internal class ObjectAccessor
    {
        /// <summary>
        /// Parsed member layout of pType: its FixedData, StringData and ObjectData arrays drive all
        /// emitted code. It is null on the placeholder accessor and on the handle created with the
        /// db constructor.
        /// </summary>
        public TypeParser typeInfo { get; internal set; }

        /// <summary>
        /// Type the emitted code is built for; it stays null on the placeholder accessor because
        /// Initialize never runs for it.
        /// </summary>
        internal Type pType;

        /// <summary>
        /// Emitted or special-cased serializer, exposed through Serializer.
        /// </summary>
        private SerializeDelegate fSerializer;
        /// <summary>
        /// Emitted or special-cased deserializer, exposed through Deserializer.
        /// </summary>
        private DeserializeDelegate fDeserializer;
        /// <summary>
        /// Post-deserializer; CreatePostdeserializer leaves it null for value types and abstract
        /// classes.
        /// </summary>
        internal PostDeserializeDelegate fPostdeserializer;

        // General function object initialization

        // String is not in the dictionary; it is handled separately
        // through pStringCaster and pStringUncaster.

        internal static Dictionary<Type, TypeServiceInfo> pCastFunctions =
            new Dictionary<Type, TypeServiceInfo>(13);

        /// <summary>
        /// Single-argument CastToBytes(string) overload; the emitted serializer stores its result
        /// directly into a byte[][] slot, so string members never touch the fixed buffer.
        /// </summary>
        internal static MethodInfo pStringCaster;
        /// <summary>
        /// CastToString(byte[], int) overload; the emitted deserializer calls it on each var slot
        /// with start offset 0.
        /// </summary>
        internal static MethodInfo pStringUncaster;

        /// <summary>
        /// Runs once, before any accessor is used. Each entry holds the byte width, a writer taking
        /// (value, byte[], offset), a reader taking (byte[], offset), an opcode, and a Position
        /// that GetLooseType returns and SetLDTType writes as the loose type code. Enums are not
        /// registered, so every caller maps them to their underlying type first.
        /// </summary>
        static ObjectAccessor()
        {
            // Overloads are chosen by exact parameter type lists, so each primitive binds to the
            // writer and reader declared for that type.
            Type utils = typeof(Zentarix.Common.Utils);

            pCastFunctions.Add(typeof(int), new TypeServiceInfo(
                4,
                utils.GetMethod("CastToBytes", new Type[] { typeof(int), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToInt", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I4) { Position = (int)LooseTypes.IntType });

            pCastFunctions.Add(typeof(uint), new TypeServiceInfo(
                4,
                utils.GetMethod("CastToBytes", new Type[] { typeof(uint), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToUint", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I4) { Position = (int)LooseTypes.UIntType });

            pCastFunctions.Add(typeof(long), new TypeServiceInfo(
                8,
                utils.GetMethod("CastToBytes", new Type[] { typeof(long), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToLong", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I8) { Position = (int)LooseTypes.LongType });

            pCastFunctions.Add(typeof(ulong), new TypeServiceInfo(
                8,
                utils.GetMethod("CastToBytes", new Type[] { typeof(ulong), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToUlong", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I8) { Position = (int)LooseTypes.ULongType });

            pCastFunctions.Add(typeof(DateTime), new TypeServiceInfo(
                8,
                utils.GetMethod("CastToBytes", new Type[] { typeof(DateTime), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToDateTime", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stloc) { Position = (int)LooseTypes.DateTimeType });

            pCastFunctions.Add(typeof(Guid), new TypeServiceInfo(
                16,
                utils.GetMethod("CastToBytes", new Type[] { typeof(Guid), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToGuid", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stloc) { Position = (int)LooseTypes.GuidType });

            pCastFunctions.Add(typeof(short), new TypeServiceInfo(
                2,
                utils.GetMethod("CastToBytes", new Type[] { typeof(short), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToShort", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I2) { Position = (int)LooseTypes.ShortType });

            pCastFunctions.Add(typeof(ushort), new TypeServiceInfo(
                2,
                utils.GetMethod("CastToBytes", new Type[] { typeof(ushort), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToUshort", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I2) { Position = (int)LooseTypes.UShortType });

            pCastFunctions.Add(typeof(double), new TypeServiceInfo(
                8,
                utils.GetMethod("CastToBytes", new Type[] { typeof(double), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToDouble", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_R8) { Position = (int)LooseTypes.DoubleType });

            pCastFunctions.Add(typeof(float), new TypeServiceInfo(
                4,
                utils.GetMethod("CastToBytes", new Type[] { typeof(float), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToFloat", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_R4) { Position = (int)LooseTypes.FloatType });

            pCastFunctions.Add(typeof(byte), new TypeServiceInfo(
                1,
                utils.GetMethod("CastToBytes", new Type[] { typeof(byte), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToByte", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I1) { Position = (int)LooseTypes.ByteType });

            pCastFunctions.Add(typeof(sbyte), new TypeServiceInfo(
                1,
                utils.GetMethod("CastToBytes", new Type[] { typeof(sbyte), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToSbyte", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I1) { Position = (int)LooseTypes.SByteType });

            // Decimal takes 16 bytes, as Guid does; GetLdtFormForSimpleType puts both into a var
            // slot instead of the fixed record.
            pCastFunctions.Add(typeof(decimal), new TypeServiceInfo(
                16,
                utils.GetMethod("CastToBytes", new Type[] { typeof(decimal), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToDecimal", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_R8) { Position = (int)LooseTypes.DecimalType });

            pCastFunctions.Add(typeof(bool), new TypeServiceInfo(
                1,
                utils.GetMethod("CastToBytes", new Type[] { typeof(bool), typeof(byte[]), typeof(int) }),
                utils.GetMethod("CastToBool", new Type[] { typeof(byte[]), typeof(int) }),
                System.Reflection.Emit.OpCodes.Stind_I1) { Position = (int)LooseTypes.BoolType });

            // The string writer takes no buffer or offset and returns its array, unlike the table
            // entries.
            pStringCaster = utils.GetMethod("CastToBytes", new Type[] { typeof(string) });
            pStringUncaster = utils.GetMethod("CastToString", new Type[] { typeof(byte[]), typeof(int) });
        }

        /// <summary>
        /// Create an ObjectAccessor object directly.
        /// </summary>
        internal ObjectAccessor() { }

        /// <summary>
        /// Create an ClassAccessor object as a technical handle
        /// </summary>
        internal ObjectAccessor(object db)
        {
            // Only checks the argument for null; its value is not stored anywhere.
            if (db == null)
                throw new ZentarixInternalException();

            // This handle owns the type cache; every accessor built through the list gets the same
            // list passed into its TypeParser and GetClientTypeInfo.
            Accessors = new ObjectAccessorList(this);
        }

        /// <summary>
        /// Gets an ObjectAccessor, creates one if not exists.
        /// </summary>
        /// <returns></returns>
        private static ObjectAccessor GetTypeAccessor(Type type, ObjectAccessorList accessors)
        {
            //Non-serealizable type, return null ObjectAccessor
            ObjectAccessor ret = new ObjectAccessor();

            //Placeholders
            if (type == typeof(Zentarix.LogicalTable.Client.LdtPlaceholder))
                return ret;

            // The placeholder accessor returned above has null delegates, zero sizes and no
            // typeInfo. Every other type is fully built here before it is returned to the list.
            ret.Initialize(type, accessors);

            return ret;
        }

        /// <summary>
        /// Precompiles a class type into an accessor object, contains serializer etc.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="accessors"></param>
        private void Initialize(Type type, ObjectAccessorList accessors)
        {
            // Must be set first: each Create method branches on pType.
            pType = type;

            typeInfo = new TypeParser(type, null, accessors);
            // Defaults to one var slot per string member; CreateSerializer overwrites this for
            // string and object.
            VarSize = typeInfo.StringData.Length;

            // CreateSerializer must run before callers read FixedSize, because it is the only
            // place that sets it. The deserializer and post-deserializer depend only on pType and
            // typeInfo.
            fSerializer = CreateSerializer();
            fDeserializer = CreateDeserializer();
            fPostdeserializer = CreatePostdeserializer();

            // Requests the parents' accessors from the same list, which builds any that are
            // missing.
            clientInfo = GetClientTypeInfo(accessors, typeInfo);
        }

        /// <summary>
        /// Creates the serializer for the type.
        /// </summary>
        private SerializeDelegate CreateSerializer()
        {
            //Special case string
            if (pType == typeof(string))
            {
                // A string value occupies no fixed bytes and exactly one var slot; SerializeString
                // fills varr[0].
                FixedSize = 0;
                VarSize = 1;

                return SerializeString;
            }

            //Special case to serialize 'object'.
            if (pType == typeof(object))
            {
                // Reserves 8 fixed bytes but writes nothing. DeserializeObject only checks whether
                // the fixed array is present.
                FixedSize = 8;
                VarSize = 0;

                return SerializeObject;
            }

            // sindex numbers the slots of the object array (argument 3). It advances at generation
            // time for each reference or structure member, so slot numbers follow emission order:
            // fields first, then properties.
            MemberInfoExt[] efields = typeInfo.FixedData;
            int sindex = 0;

            // Parameters match SerializeDelegate: target, fixed bytes, var byte arrays, object
            // array. The final true skips visibility checks, so private fields and getters can be
            // read.
            System.Reflection.Emit.DynamicMethod mthd =
                new System.Reflection.Emit.DynamicMethod("", typeof(void), new Type[]{
                typeof(object), typeof(byte[]), typeof(byte[][]), typeof(object[])}, true);

            // The size is only an initial capacity for the IL stream; the generator grows past it.
            System.Reflection.Emit.ILGenerator ilGen =
                mthd.GetILGenerator(typeInfo.StateData.Length * 32);

            Type memberType;

            //local 0: the target object
            ilGen.DeclareLocal(pType);

            //store the obj in local 0 with cast.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);

            //Cast to the target object for further processing
            //Structure has been unboxed
            if (pType.IsClass)
                ilGen.Emit(System.Reflection.Emit.OpCodes.Castclass, pType);
            else
                ilGen.Emit(System.Reflection.Emit.OpCodes.Unbox_Any, pType);

            // From here local 0 holds the typed target; for a structure it is an unboxed copy.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc_0);

            //Generate fast casting code for elementary types
            //Object references are encoded fields, serialized at the next stage
            //Structure/CBO types are serialized this way too.

            //Generate in two passes: fields first, then properties. Although forcing this two
            //passes during reflection does not preserve the order as it appears inside the declaration
            //code, it is sufficient for most use cases, at least what is requried in the application
            //for now.
            for (int fp = 0; fp < 2; fp++)
            {
                // Example: with efields [property P (reference), field x (int)], pass 0 emits x
                // into the fixed buffer and pass 1 stores P into object slot 0.
                for (int ii = 0; ii < efields.Length; ii++)
                {
                    // pass 1, skip properties, pass 2, skip fields
                    if (fp ==0 && efields[ii].IsProperty)
                        continue;
                    else if (fp == 1 && !efields[ii].IsProperty)
                        continue; 

                    //get the base numeric type (vs enum) before checking whether
                    //it is stored inline (int) or from a reference (objref)
                    memberType = efields[ii].Type;

                    // Enums are encoded as their underlying primitive; an enum backed by byte uses
                    // the byte entry of the table.
                    if (memberType.IsEnum)
                        memberType = Enum.GetUnderlyingType(memberType);

                    // Reference and structure members are not encoded into bytes. They are stored
                    // into the object array at the next sindex, and structures are boxed first
                    // because the array holds object references.
                    if (efields[ii].IsObjectReference || efields[ii].IsStructure)
                    {
                        if (efields[ii].IsProperty)
                        {
                            // The getter call is guarded: if it throws, the handler pops the
                            // exception and serialization continues with that slot left unwritten.
                            // The slot number was already consumed, so later slots keep their
                            // positions.
                            ilGen.BeginExceptionBlock();

                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_3); //oarr (3)
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, sindex++);
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
                            ilGen.EmitCall(System.Reflection.Emit.OpCodes.Callvirt,
                                efields[ii].AsProperty.GetGetMethod(true), null);

                            //Box is required
                            if (efields[ii].IsStructure)
                                ilGen.Emit(System.Reflection.Emit.OpCodes.Box, efields[ii].Type);

                            // Stack is array, index, value here, which is the order Stelem_Ref
                            // needs.
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem_Ref);

                            // The catch handler starts with the exception object on the stack; Pop
                            // discards it so the stack is empty when the block is left.
                            ilGen.BeginCatchBlock(typeof(System.Exception));
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
                            ilGen.EndExceptionBlock();
                        }
                        else
                        {
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_3); //oarr (3)
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, sindex++);
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
                            // A plain field read runs no user code, so fields get no exception
                            // block.
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, efields[ii].AsField);

                            if (efields[ii].IsStructure)
                                ilGen.Emit(System.Reflection.Emit.OpCodes.Box, efields[ii].Type);

                            ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem_Ref);
                        }
                    }
                    else if (pType.IsClass)
                    {
                        // Class targets are loaded by value (ldloc) inside the helper; the true
                        // isClass flag selects that path and callvirt for getters.
                        if (efields[ii].IsProperty)
                        {
                            ilGen.BeginExceptionBlock();

                            InsertElementaryCastToBytesBlock(ilGen, efields[ii], true, true,
                                pCastFunctions[memberType].CastToBytes);

                            ilGen.BeginCatchBlock(typeof(System.Exception));
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
                            ilGen.EndExceptionBlock();
                        }
                        else
                        {
                            // Field on a class: written unguarded at the member's Offset in the
                            // fixed buffer.
                            InsertElementaryCastToBytesBlock(ilGen, efields[ii], false, true,
                                pCastFunctions[memberType].CastToBytes);
                        }
                    }
                    else
                    {
                        //Structure
                        if (efields[ii].IsProperty)
                        {
                            ilGen.BeginExceptionBlock();

                            // Structure targets pass isClass false, so the helper works through
                            // the local's address instead of a copy.
                            InsertElementaryCastToBytesBlock(ilGen, efields[ii], true, false,
                                pCastFunctions[memberType].CastToBytes);

                            ilGen.BeginCatchBlock(typeof(System.Exception));
                            ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
                            ilGen.EndExceptionBlock();
                        }
                        else
                        {
                            InsertElementaryCastToBytesBlock(ilGen, efields[ii], false, false,
                                pCastFunctions[memberType].CastToBytes);
                        }
                    }
                }
            }
            // The total fixed size comes from the parser, not from the offsets emitted above.
            FixedSize = typeInfo.FixedDataSize;

            //variable sized data
            MemberInfoExt[] varData = typeInfo.StringData;

            // String member i is stored into varr[i], where i is its position in StringData; the
            // deserializer reads the same index.
            for (int i = 0; i < varData.Length; i++)
            {
                ilGen.DefineLabel();

                if (pType.IsClass)
                {
                    if (varData[i].IsProperty)
                    {
                        // Same guard as for elementary getters: a throwing string getter leaves
                        // varr[i] unset.
                        ilGen.BeginExceptionBlock();
                        //varr[i] = Utils.CastToBytes(str);
                        InsertStringCastToBytesBlock(
                            ilGen,
                            varData[i],
                            true,
                            true, i);

                        ilGen.BeginCatchBlock(typeof(System.Exception));
                        ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
                        ilGen.EndExceptionBlock();
                    }
                    else
                    {
                        InsertStringCastToBytesBlock(
                            ilGen,
                            varData[i],
                            false,
                            true, i);
                    }
                }
                else
                {
                    //Structure
                    if (varData[i].IsProperty)
                    {
                        ilGen.BeginExceptionBlock();

                        InsertStringCastToBytesBlock(
                            ilGen,
                            varData[i],
                            true,
                            false, i);

                        ilGen.BeginCatchBlock(typeof(System.Exception));
                        ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
                        ilGen.EndExceptionBlock();
                    }
                    else
                    {
                        InsertStringCastToBytesBlock(
                            ilGen,
                            varData[i],
                            false,
                            false, i);

                    }
                }
            }

            //Return
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ret);

            // The delegate is created once per accessor, and the emitted body stays fixed from
            // then on.
            return (SerializeDelegate)mthd.CreateDelegate(typeof(SerializeDelegate));
        }

        /// <summary>
        /// Leaves the call castMethod(value, arr, mi.Offset) in the IL. For example, an int field
        /// at Offset 12 becomes the int writer called with the field value, argument 1 and 12, so
        /// the value lands at byte 12 of the fixed buffer. Structure targets are loaded by address
        /// so that getters can be invoked with call on the local itself; class getters use
        /// callvirt.
        /// </summary>
        private static void InsertElementaryCastToBytesBlock(
            System.Reflection.Emit.ILGenerator ilGen,
            MemberInfoExt mi,
            bool isProperty, bool isClass,
            System.Reflection.MethodInfo castMethod)
        {
            //Data serialization: castMethod (Type,byte[],int)
            if (isClass)
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            else
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca_S, 0);

            if (isProperty)
            {
                if (isClass)
                    ilGen.EmitCall(System.Reflection.Emit.OpCodes.Callvirt,
                        mi.AsProperty.GetGetMethod(true), null);
                else
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Call,
                        mi.AsProperty.GetGetMethod(true));
            }
            else
            {
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, mi.AsField);
            }

            // Argument 1 is the fixed byte buffer handed to the serializer.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, mi.Offset);
            ilGen.Emit(System.Reflection.Emit.OpCodes.Call, castMethod);
        }

        /// <summary>
        /// Pushes varr and the slot index before the value because the final Stelem_Ref takes
        /// array, index and value in that order. The value comes from pStringCaster applied to the
        /// member's string.
        /// </summary>
        private static void InsertStringCastToBytesBlock(
            System.Reflection.Emit.ILGenerator ilGen,
            MemberInfoExt mi,
            bool isProperty, bool isClass,
            int positionWithinVarData)
        {
            //Data serialization: varr[position] = f(string)
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
            // Slot index is the member's position in StringData, not its column or offset.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, positionWithinVarData);

            //Source obj
            if (isClass)
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            else
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca_S, 0);

            if (isProperty)
            {
                if (isClass)
                    ilGen.EmitCall(System.Reflection.Emit.OpCodes.Callvirt,
                        mi.AsProperty.GetGetMethod(true), null);
                else
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Call,
                        mi.AsProperty.GetGetMethod(true));
            }
            else
            {
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, mi.AsField);
            }

            // Converts the string to its byte array; the returned array becomes the var slot's
            // content.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Call, pStringCaster);

            //Stored in varr[positionWithinVarData]
            ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem_Ref);
        }

        /// <summary>
        /// Serializes a string.
        /// </summary>
        /// <param name="str">input string</param>
        /// <param name="arr">output array (not used)</param>
        /// <param name="varr">output var array (single element)</param>
        /// <param name="objRefNotUsed">object reference array (not used)</param>
        internal void SerializeString(object str, byte[] arr, byte[][] varr, object[] objRefNotUsed)
        {
            // Only varr[0] is written; the fixed array and object array are ignored.
            varr[0] = Utils.ToByteArray(str as string);
        }

        /// <summary>
        /// Deserializes to a string
        /// </summary>
        /// <param name="arr">fixed data (not used)</param>
        /// <param name="varr">var array</param>
        /// <returns>string</returns>
        internal object DeserializeString(byte[] arr, byte[][] varr)
        {
            // Decodes the single var slot from its start.
            return Utils.CastToString(varr[0], 0);
        }

        /// <summary>
        /// All three delegates are null on the placeholder accessor; PostDeserializer is also null
        /// for value types and abstract classes.
        /// </summary>
        public SerializeDelegate Serializer { get { return fSerializer; } }
        public DeserializeDelegate Deserializer { get { return fDeserializer; } }
        public PostDeserializeDelegate PostDeserializer { get { return fPostdeserializer; } }

        /// <summary>
        /// FixedSize is assigned only in CreateSerializer; VarSize is assigned in Initialize and
        /// may be overwritten there.
        /// </summary>
        public int FixedSize { get; internal set; }
        public int VarSize { get; internal set; }
        /// <summary>
        /// Forwarded from the parser, so it needs typeInfo to be set.
        /// </summary>
        public int Complexity { get { return typeInfo.Complexity; } }

        /// <summary>
        /// Serializes an object.
        /// </summary>
        /// <param name="obj">object, not used</param>
        /// <param name="arr">array, fixed data size 8</param>
        /// <param name="varr">array, variable data, single element</param>
        /// <param name="objRefNotUsed">object, not used</param>
        internal static void SerializeObject(object obj, byte[] arr, byte[][] varr, object[] objRefNotUsed)
        {
        }

        /// <summary>
        /// Deserializes to an object.
        /// </summary>
        /// <param name="arr">fixed data</param>
        /// <param name="varr">var data</param>
        /// <returns>object</returns>
        internal static object DeserializeObject(byte[] arr, byte[][] varr)
        {
            // A missing fixed array means no value; any other input yields a fresh plain object,
            // since the serializer stored no state.
            if (arr == null)
                return null;

            return new object();
        }

        /// <summary>
        /// Creates the deserializer that builds an object from fixed and var sized data.
        /// </summary>
        private DeserializeDelegate CreateDeserializer()
        {
            //Special cases for non-CBO types
            if (pType == typeof(string))
                return DeserializeString;

            if (pType == typeof(object))
                return DeserializeObject;

            // Parameters match DeserializeDelegate: fixed bytes and var byte arrays, returning the
            // rebuilt instance as object.
            System.Reflection.Emit.DynamicMethod mthd =
                new System.Reflection.Emit.DynamicMethod("", typeof(object), new Type[]{
                typeof(byte[]), typeof(byte[][])}, true);

            System.Reflection.Emit.ILGenerator ilGen =
                mthd.GetILGenerator(typeInfo.StateData.Length * 64);

            // GetUninitializedObject allocates without running any constructor. Types lacking a
            // parameterless constructor can therefore be rebuilt, and their fields start at
            // default values before the emitted assignments run.
            MethodInfo mthdInfo = typeof(System.Runtime.Serialization.FormatterServices).GetMethod(
                "GetUninitializedObject", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            ilGen.DeclareLocal(pType); //0

            //Create the object
            if (pType.IsClass)
            {
                // ContextBoundObject subclasses are created with their parameterless constructor
                // instead of an uninitialized allocation.
                if (pType.IsSubclassOf(typeof(ContextBoundObject)))
                {
                    //Transparent!
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj,
                        pType.GetConstructor(Type.EmptyTypes));
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc_0);
                }
                else
                {
                    //Direct
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldtoken, pType);
                    // Ldtoken plus GetTypeFromHandle produces the Type object at run time as the
                    // argument for GetUninitializedObject.
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Call,
                        typeof(System.Type).GetMethod("GetTypeFromHandle", new Type[] { typeof(System.RuntimeTypeHandle) }));
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Call, mthdInfo);
                    // On a reference type, unbox.any acts as a cast, leaving a typed reference to
                    // store in local 0.
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Unbox_Any, pType);
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc_0);
                }
            }
            else
            {
                //for structure, which is unveneered less likely
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca_S, 0);
                // Initobj zeroes the structure held in local 0, so members that are not restored
                // below stay at their defaults.
                ilGen.Emit(System.Reflection.Emit.OpCodes.Initobj, pType);
            }

            //acquire the object target, either the object (if it is a class)
            //or by reference (address from local 0), because preallocated
            //value type cannot have its content modifed except when they are
            //taken by references.
            //This is done this way since not all objects can be preallocated
            //with constructor (e.g. type with translation set or missing parameterless
            //construtor.

            //We do elementary data first so that it does not affect dereference of
            //both class.field and structure.field address
            MemberInfoExt[] efields = typeInfo.FixedData;
            Type memberType;

            // Only writable elementary fields are restored here. Properties, reference members,
            // structures and readonly fields are skipped, so they keep default values unless the
            // post-deserializer assigns them.
            for (int ii = 0; ii < efields.Length; ii++)
            {
                if (efields[ii].IsProperty)
                    continue;

                if (efields[ii].IsObjectReference)
                    continue;

                // InitOnly marks a readonly field; those fields are never stored by this code.
                if ((efields[ii].AsField.Attributes & FieldAttributes.InitOnly) != 0)
                    continue;

                if (efields[ii].IsStructure)
                    continue;

                if (pType.IsClass)
                {
                    // A class target is a reference, so stfld writes into the heap object.
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
                }
                else
                {
                    // A structure is addressed through local 0 so that stfld modifies the local
                    // itself rather than a copy.
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca_S, 0);
                }

                //Elementary values are always encoded in the fixed array
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                // Reads from the same Offset the serializer wrote to.
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, efields[ii].Offset);

                memberType = efields[ii].Type;

                if (memberType.IsEnum)
                    memberType = Enum.GetUnderlyingType(memberType);

                // Enum fields are filled from the reader of their underlying type, which has the
                // same representation.
                ilGen.Emit(System.Reflection.Emit.OpCodes.Call,
                    pCastFunctions[memberType].UncastFromBytes);

                ilGen.Emit(System.Reflection.Emit.OpCodes.Stfld, efields[ii].AsField);
                
            }

            //Variable sized data
            MemberInfoExt[] varData = typeInfo.StringData;

            // ii stays the StringData position even when members are skipped, so varr[ii] lines up
            // with the serializer's slot.
            for (int ii = 0; ii < varData.Length; ii++)
            {
                if (varData[ii].IsProperty)
                    continue;

                if ((varData[ii].AsField.Attributes & FieldAttributes.InitOnly) != 0)
                    continue;

                if (pType.IsClass)
                {
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
                }
                else
                {
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca_S, 0);
                }

                //String values are encoded in the var array
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, ii);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldelem_Ref);
                // Start offset 0 within the var slot.
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
                //handle Utils.CastToString(varr[ii], 0);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Call, pStringUncaster);

                ilGen.Emit(System.Reflection.Emit.OpCodes.Stfld, varData[ii].AsField);
            }

            // Local 0 now holds the finished instance; value types are boxed because the method
            // returns object.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);

            //Box
            if (!pType.IsClass)
                ilGen.Emit(System.Reflection.Emit.OpCodes.Box, pType);

            //Return
            ilGen.Emit(System.Reflection.Emit.OpCodes.Ret);

            return (DeserializeDelegate)mthd.CreateDelegate(typeof(DeserializeDelegate));
        }

        /// <summary>
        /// Creates the post-deserializer. The first parameter of the method is the
        /// deserialized object, the second param is the array of referenced objects.
        /// </summary>
        /// <returns></returns>
        private PostDeserializeDelegate CreatePostdeserializer()
        {
            //Postdeserializer is only applicable to classes and not abstract class
            if (!pType.IsClass || pType.IsAbstract || (pType.IsAbstract && pType.IsSealed))
                return null;

            // Object-array slots are numbered in ObjectData order, so the caller must fill the
            // array in that same order.
            MemberInfoExt[] objData = typeInfo.ObjectData;

            int sindex = 0;

            // Parameters match PostDeserializeDelegate: the deserialized instance and the array of
            // referenced objects.
            System.Reflection.Emit.DynamicMethod mthd =
                new System.Reflection.Emit.DynamicMethod("", typeof(void), new Type[]{
                typeof(object), typeof(object[])}, true);

            System.Reflection.Emit.ILGenerator ilGen =
                mthd.GetILGenerator(typeInfo.StateData.Length * 64);

            //local 0: d
            ilGen.DeclareLocal(pType);

            ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);

            //Cast to the target object for further processing
            ilGen.Emit(System.Reflection.Emit.OpCodes.Castclass, pType);
            // Local 0 holds the typed target; a wrong type in argument 0 throws
            // InvalidCastException from Castclass.
            ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc_0);

            //Assign only fields that are not read-only; read-only fields still
            //take their slot in the object array.

            for (int ii = 0; ii < objData.Length; ii++)
            {
                // Stops at the first property, so no member after it is assigned, fields included.
                if (objData[ii].IsProperty)
                    break;

                // A readonly field is not written, but it still consumes its slot. Example: with
                // [readonly a, b], b reads slot 1.
                if ((objData[ii].AsField.Attributes & FieldAttributes.InitOnly) != 0)
                {
                    sindex++;
                    continue;
                }

                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, sindex++);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Ldelem_Ref);
                // unbox.any unboxes value-typed fields and casts reference-typed ones; a null slot
                // for a value-typed field throws NullReferenceException at run time.
                ilGen.Emit(System.Reflection.Emit.OpCodes.Unbox_Any,
                   objData[ii].Type);
                ilGen.Emit(System.Reflection.Emit.OpCodes.Stfld, objData[ii].AsField);
            }

            ilGen.Emit(System.Reflection.Emit.OpCodes.Ret);

            return (PostDeserializeDelegate)mthd.CreateDelegate(typeof(PostDeserializeDelegate));
        }

        /// <summary>
        /// Set only by the db constructor; accessors built by GetTypeAccessor leave it null and use
        /// the list passed to them.
        /// </summary>
        public readonly ObjectAccessorList Accessors;
        /// <summary>
        /// Built at the end of Initialize; null on the placeholder accessor.
        /// </summary>
        public ClientTypeInfo ClientTypeInfo { get { return clientInfo; } }

        /// <summary>
        /// Type-to-accessor cache. Its indexer hides Dictionary's own indexer, so lookups through
        /// this class create missing accessors, while lookups through a Dictionary-typed reference
        /// do not.
        /// </summary>
        internal class ObjectAccessorList : Dictionary<System.Type, ObjectAccessor>
        {
            /// <summary>
            /// Accessor that owns this list.
            /// </summary>
            private ObjectAccessor objectAccessor;
            /// <summary>
            /// One lock per list serializes lookups and creation.
            /// </summary>
            readonly object locker = new object();

            internal ObjectAccessorList(ObjectAccessor objAccessor)
            {
                objectAccessor = objAccessor;
            }

            public ObjectAccessor this[System.Type type]
            {
                get
                {
                    // Arrays get no accessor; callers receive null.
                    if (type.IsArray || type == typeof(Array))
                        return null;

                    ObjectAccessor acc;

                    lock (locker)
                    {
                        // Construction runs inside the lock. Monitor is reentrant, so nested
                        // lookups made on the same thread while building member or parent types
                        // can proceed. The new accessor is added only after GetTypeAccessor
                        // returns.
                        if (!TryGetValue(type, out acc))
                            Add(type, acc = GetTypeAccessor(type, this));
                    }

                    return acc;
                }
            }

            /// <summary>
            /// Resolves each type in order; array types give null entries.
            /// </summary>
            public ObjectAccessor[] this[System.Type[] types]
            {
                get
                {
                    int count = types.Length;
                    ObjectAccessor[] ret = new ObjectAccessor[count];

                    for (int i = 0; i < count; i++)
                        ret[i] = this[types[i]];

                    return ret;
                }
            }
        }
        #region Client Type Information.

        ClientTypeInfo clientInfo;

        private static ClientTypeInfo GetClientTypeInfo(
            ObjectAccessorList accessors, TypeParser typeInfo)
        {
            // Slot 0 holds 8 bytes for the OID, and the member sizes follow. Example: FixedSizes
            // {4, 8, 2} gives {8, 4, 8, 2}.
            int[] fieldSize = new int[typeInfo.FixedData.Length + 1];
            fieldSize[0] = 8; //OID
            Array.Copy(typeInfo.FixedSizes, 0, fieldSize, 1, typeInfo.FixedSizes.Length);

            // Fixed members come first in FieldData; string members start at index typeInd.
            int typeInd = typeInfo.FixedData.Length;
            int fieldCount = typeInd + typeInfo.StringData.Length;

            FieldData[] fields = new FieldData[fieldCount];
            ClientTypeInfo[] parents = new ClientTypeInfo[typeInfo.Parents.Length];

            // Parents are resolved through the list, which builds their accessors when missing.
            for (int ii = 0; ii < parents.Length; ii++)
                parents[ii] = accessors[typeInfo.Parents[ii].Type].ClientTypeInfo;

            ClientTypeInfo ret =
                new ClientTypeInfo()
                {
                    elementaryFields = fieldSize,
                    stringFieldCount = typeInfo.StringData.Length,
                    TypeName = GetFullName(typeInfo.Type),
                    TypeShortName = GetShortName(typeInfo.Type),
                    elemFieldSize = typeInfo.FixedDataSize,
                    realStringFieldCount = typeInfo.StringData.Length,
                    FieldData = fields,
                    Parents = parents
                };

            MemberInfoExt fieldInfo;

            for (int ii = 0; ii < fieldCount; ii++)
            {
                // Example: with 3 fixed and 2 string members, fieldCount is 5, and index 3 maps to
                // StringData[0].
                fieldInfo = ii < typeInd ? typeInfo.FixedData[ii] :
                    typeInfo.StringData[ii - typeInd];

                fields[ii] = new FieldData();
                fields[ii].Name = fieldInfo.Name;

                // The type name is mapped to a numeric DBTypes code.
                fields[ii].Type = (long)Utils.ToDBTypes(fieldInfo.TypeName);

                // Codes at or beyond DBTypes.Object are not elementary: Type becomes -1, and the
                // textual type name is kept instead.
                if (fields[ii].Type >= (long)DBTypes.Object)
                {
                    fields[ii].TypeName = fieldInfo.TypeName;
                    fields[ii].Type = -1;
                }

                fields[ii].IsIndexed = fieldInfo.IsIndexed;

                //Ensure it is not the same as the enclosing type
                fields[ii].DeclaringTypeFullName =
                    fieldInfo.DeclaringTypeName == ret.TypeName ? "" : fieldInfo.DeclaringTypeName;

                if (fieldInfo.IsIndexed)
                {
                    // Index settings are copied only for indexed members; the others keep
                    // FieldData defaults.
                    fields[ii].IndexSize = fieldInfo.IndexData.MaxKeySize;
                    fields[ii].IndexCulture = fieldInfo.IndexData.Culture;
                    fields[ii].IsIndexCaseSensitive = fieldInfo.IndexData.CaseSensitive;
                }

                // Offset, column number and array level are copied unchanged from the parsed
                // member.
                fields[ii].FieldOffset = fieldInfo.Offset;
                fields[ii].FieldNo = fieldInfo.ColumnNo;
                fields[ii].IsArray = fieldInfo.ArrayLevel;
            }

            return ret;
        }

        /// <summary>
        /// Gets a full type name.
        /// </summary>
        /// <param name="type">The type.</param>
        internal static string GetFullName(System.Type type)
        {
            // Delegates to Utils; the rest of this class uses it for ClientTypeInfo.TypeName.
            return Utils.GetFullName(type);
        }

        internal static string GetShortName(System.Type type)
        {
            // Defaults to the shortest form, the one used for TypeShortName.
            return GetShortName(type, true);
        }

        /// <summary>
        /// Gets the name for a type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="getShortestName">if set to <c>true</c> returns the short name.</param>
        internal static string GetShortName(System.Type type, bool getShortestName)
        {
            // Generic names are built recursively. Example: Dictionary<string, List<int>> with
            // shortest names gives "Dictionary<String,List<Int32>>"; with full names every part
            // uses FullName, with the arity suffix removed.
            if (type.IsGenericType)
            {
                System.Type ft = type.GetGenericTypeDefinition();
                System.Type[] gts = type.GetGenericArguments();
                StringBuilder sb = new StringBuilder();

                // Arguments are joined with a bare comma, with no space.
                for (int ii = 0; ii < gts.Length; ii++)
                {
                    if (sb.Length == 0)
                        sb.Append(GetShortName(gts[ii], getShortestName));
                    else
                        sb.Append("," + GetShortName(gts[ii], getShortestName));
                }

                return string.Format("{0}<{1}>", GetShortNameForGeneric(ft, getShortestName), sb.ToString());
            }

            // Non-generic types use FullName or Name as requested.
            if (!getShortestName)
                return type.FullName;
            else
                return type.Name;
        }

        private static string GetShortNameForGeneric(System.Type genType, bool getShortestName)
        {
            string name = getShortestName ? genType.Name : genType.FullName;

            // The backtick starts the arity suffix, so "List`1" becomes "List". A name without one
            // (p is -1), or one starting with it, is returned whole.
            int p = name.IndexOf("`");

            if (p <= 0)
                return name;

            return name.Substring(0, p);
        }

        #endregion

        #region Loose Type Service

        /// <summary>
        /// Covers the table's primitives plus enums; string is not simple.
        /// </summary>
        public static bool IsSimpleType(Type type)
        {
            return pCastFunctions.ContainsKey(type) || type.IsEnum;
        }

        /// <summary>
        /// Translates a system type to loose type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static LooseTypes GetLooseType(Type type)
        {
            // Enums are not in the table, so they fall through to Object here, although
            // IsSimpleType accepts them.
            if (ObjectAccessor.pCastFunctions.ContainsKey(type))
            {
                return (LooseTypes)ObjectAccessor.pCastFunctions[type].Position;
            }

            if (type == typeof(string))
                return LooseTypes.VariableType;

            return LooseTypes.Object;
        }

        /// <summary>
        /// Encodes one value as a loose record: the value at byte 8 of the fixed record and the
        /// type code at byte 16. Decimal and Guid go into a single 16-byte var slot, and strings go
        /// into a var slot. Any other type comes back as the zero-filled record with the default
        /// arrays.
        /// </summary>
        public static void GetLdtFormForSimpleType(object data, Type type, out byte[] fixedData,
            out byte[][] varData, out object[] objList)
        {
            //Init to no data version
            fixedData = new byte[Utils.LdtFixedRecordSize];
            // These defaults are returned unchanged for types that are neither simple nor string.
            varData = Utils.EmptyByteArrayInArray;
            objList = Utils.EmptyObjectArray;

            if (IsSimpleType(type))
            {
                //Get the underlying type for enum
                if (type.IsEnum)
                    type = Enum.GetUnderlyingType(type);

                //Get the type code, UID object and array are too complicated
                //and they are handled by other LDT formats.
                int tc = 0;

                // After enum mapping, every simple type is in the table, so tc receives its
                // Position.
                if (pCastFunctions.ContainsKey(type))
                    tc = pCastFunctions[type].Position;

                //Decimal and Guid are stored in the var array.
                if (tc == (int)LooseTypes.DecimalType)
                {
                    varData = new byte[][] {new byte[16]};
                    Utils.CastToBytes((decimal)data, varData[0], 0);
                }
                else if (tc == (int)LooseTypes.GuidType)
                {
                    varData = new byte[][] { new byte[16] };
                    Utils.CastToBytes((Guid)data, varData[0], 0);
                }
                else
                {
                    // Other types are written at byte 8 using their DBTypes code; an int 5, for
                    // instance, occupies the bytes starting at offset 8.
                    Utils.CastToBytes(data, (int)Utils.ToDBTypes(type), fixedData, 8);
                }

                // Written last, at byte 16, after the value bytes.
                SetLDTType(fixedData, tc);

                return;
            }

            if (type == typeof(string))
            {
                string str = (string)data;
                // Two bytes per character: "abc" gets a 6-byte slot. A null string throws at
                // str.Length.
                varData = new byte[][] { new byte[str.Length * 2] };
                Utils.CastToBytes(str, varData[0], 0);
                SetLDTType(fixedData, (int)LooseTypes.VariableType);
            }
        }

        public static object GetFromLdtForm(byte[] fixedData, byte[][] varData, TypeByUidResolver typeResolver)
        {
            // Only the exact record shape is accepted: a fixed record of the standard size and
            // exactly one var slot; anything else yields null.
            if (fixedData.Length != Utils.LdtFixedRecordSize ||
                varData.Length != 1)
                return null;

            // Reads back the type code that SetLDTType stored at byte 16.
            LooseTypes tc = ArrayParser.GetLDTType(fixedData);

            switch (tc)
            {
                case LooseTypes.ComplexArray:
                    // Complex arrays are rebuilt from the var slot, using the resolver to find
                    // element types by UID.
                    return ArrayParser.RestoreComplexArray(varData[0], typeResolver);
                default:
                    // Every other type code is decoded by Utils from both arrays.
                    return Utils.CastFromBytes(fixedData, varData, tc);
            }
        }

        private static void SetLDTType(byte[] fixedData, int typeCode)
        {
            // Uses the int writer, so the code occupies the four bytes starting at offset 16.
            Zentarix.Common.Utils.CastToBytes(typeCode, fixedData,
                16);
        }

        #endregion
    }
}
