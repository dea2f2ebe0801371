/*
 * Describes one typed table column and turns its values into PostgreSQL pieces: SQL type names,
 * default-value literals, sort orders and Npgsql parameters. Two per-instance lookup tables drive
 * this, one from CLR type to DbType and NpgsqlDbType, used by CreateParameter, and one from CLR
 * type to a type name, used by GetDatabaseTypeStr. Enums, nullable enums and enum arrays are first
 * reduced to their underlying integer type, or an array of it, by GetDatabaseType or inside
 * CreateParameter, so they share the integer entries. Parameters are named after the column, which
 * CommandHandler relies on when writing column names into SQL.
 */
using ServerDatabase.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace ServerDatabase
{
    public class TableColumn<Ttype> : ITableColumn
    {
        private object _defalt;


        /// <summary>
        /// Maps each supported CLR type, nullable forms and some arrays included, to the DbType and
        /// NpgsqlDbType set on a parameter; array entries combine the element type with the Array
        /// flag, and byte and sbyte carry Unknown. A type missing here gets no explicit types in
        /// CreateParameter.
        /// </summary>
        private readonly Dictionary<Type, System.Tuple<System.Data.DbType, NpgsqlTypes.NpgsqlDbType>> typemap = new()
        {
            { typeof(byte), System.Tuple.Create(System.Data.DbType.Byte, NpgsqlTypes.NpgsqlDbType.Unknown) },
            { typeof(sbyte), System.Tuple.Create(System.Data.DbType.SByte, NpgsqlTypes.NpgsqlDbType.Unknown) },
            { typeof(short), System.Tuple.Create(System.Data.DbType.Int16, NpgsqlTypes.NpgsqlDbType.Smallint) },
            { typeof(ushort), System.Tuple.Create(System.Data.DbType.UInt16, NpgsqlTypes.NpgsqlDbType.Smallint) },
            { typeof(int), System.Tuple.Create(System.Data.DbType.Int32, NpgsqlTypes.NpgsqlDbType.Integer) },
            { typeof(uint), System.Tuple.Create(System.Data.DbType.UInt32, NpgsqlTypes.NpgsqlDbType.Integer) },
            { typeof(long), System.Tuple.Create(System.Data.DbType.Int64, NpgsqlTypes.NpgsqlDbType.Bigint) },
            { typeof(ulong), System.Tuple.Create(System.Data.DbType.UInt64, NpgsqlTypes.NpgsqlDbType.Bigint) },
            { typeof(float), System.Tuple.Create(System.Data.DbType.Single, NpgsqlTypes.NpgsqlDbType.Real) },
            { typeof(double), System.Tuple.Create(System.Data.DbType.Double, NpgsqlTypes.NpgsqlDbType.Double) },
            { typeof(decimal), System.Tuple.Create(System.Data.DbType.Decimal, NpgsqlTypes.NpgsqlDbType.Money) },
            { typeof(bool), System.Tuple.Create(System.Data.DbType.Boolean, NpgsqlTypes.NpgsqlDbType.Boolean) },
            { typeof(string), System.Tuple.Create(System.Data.DbType.String, NpgsqlTypes.NpgsqlDbType.Text) },
            { typeof(char), System.Tuple.Create(System.Data.DbType.StringFixedLength, NpgsqlTypes.NpgsqlDbType.Char) },
            { typeof(Guid), System.Tuple.Create(System.Data.DbType.Guid, NpgsqlTypes.NpgsqlDbType.Uuid) },
            { typeof(DateTime), System.Tuple.Create(System.Data.DbType.DateTime, NpgsqlTypes.NpgsqlDbType.Date) },
            { typeof(DateTimeOffset), System.Tuple.Create(System.Data.DbType.DateTimeOffset, NpgsqlTypes.NpgsqlDbType.TimeTz) },
            { typeof(byte[]), System.Tuple.Create(System.Data.DbType.Binary, NpgsqlTypes.NpgsqlDbType.Bytea) },
            { typeof(byte[][]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Bytea | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(byte?), System.Tuple.Create(System.Data.DbType.Byte, NpgsqlTypes.NpgsqlDbType.Unknown) },
            { typeof(sbyte?), System.Tuple.Create(System.Data.DbType.SByte, NpgsqlTypes.NpgsqlDbType.Unknown) },
            { typeof(short?), System.Tuple.Create(System.Data.DbType.Int16, NpgsqlTypes.NpgsqlDbType.Smallint) },
            { typeof(ushort?), System.Tuple.Create(System.Data.DbType.UInt16, NpgsqlTypes.NpgsqlDbType.Smallint) },
            { typeof(int?), System.Tuple.Create(System.Data.DbType.Int32, NpgsqlTypes.NpgsqlDbType.Integer) },
            { typeof(uint?), System.Tuple.Create(System.Data.DbType.UInt32, NpgsqlTypes.NpgsqlDbType.Integer) },
            { typeof(long?), System.Tuple.Create(System.Data.DbType.Int64, NpgsqlTypes.NpgsqlDbType.Bigint) },
            { typeof(ulong?), System.Tuple.Create(System.Data.DbType.UInt64, NpgsqlTypes.NpgsqlDbType.Bigint) },
            { typeof(float?), System.Tuple.Create(System.Data.DbType.Single, NpgsqlTypes.NpgsqlDbType.Real) },
            { typeof(double?), System.Tuple.Create(System.Data.DbType.Double, NpgsqlTypes.NpgsqlDbType.Double) },
            { typeof(decimal?), System.Tuple.Create(System.Data.DbType.Decimal, NpgsqlTypes.NpgsqlDbType.Money) },
            { typeof(bool?), System.Tuple.Create(System.Data.DbType.Boolean, NpgsqlTypes.NpgsqlDbType.Boolean) },
            { typeof(char?), System.Tuple.Create(System.Data.DbType.StringFixedLength, NpgsqlTypes.NpgsqlDbType.Char) },
            { typeof(Guid?), System.Tuple.Create(System.Data.DbType.Guid, NpgsqlTypes.NpgsqlDbType.Uuid) },
            { typeof(DateTime?), System.Tuple.Create(System.Data.DbType.DateTime, NpgsqlTypes.NpgsqlDbType.Date) },
            { typeof(DateTimeOffset?), System.Tuple.Create(System.Data.DbType.DateTimeOffset, NpgsqlTypes.NpgsqlDbType.TimeTz) },
            { typeof(string[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Text | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(long[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Bigint | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(long?[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Bigint | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(int[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Integer | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(int?[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Integer | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(short[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Smallint | NpgsqlTypes.NpgsqlDbType.Array) },
            { typeof(short?[]), System.Tuple.Create(System.Data.DbType.Object, NpgsqlTypes.NpgsqlDbType.Smallint | NpgsqlTypes.NpgsqlDbType.Array) },
        };

       /// <summary>
       /// SQL type names read by GetDatabaseTypeStr after GetDatabaseType has reduced enums; byte
       /// and sbyte give null, and any type not listed throws KeyNotFoundException on lookup.
       /// </summary>
       private readonly Dictionary<Type, string> typestrmap = new()
        {
            { typeof(byte), null },
            { typeof(sbyte), null },
            { typeof(short), "smallint" },
            { typeof(ushort), "smallint" },
            { typeof(int), "integer" },
            { typeof(uint), "integer" },
            { typeof(long), "bigint" },
            { typeof(ulong), "bigint" },
            { typeof(float), "real" },
            { typeof(double), "double precision" },
            { typeof(decimal), "money" },
            { typeof(bool), "boolean" },
            { typeof(string), "text" },
            { typeof(char), "character" },
            { typeof(Guid), "uuid" },
            { typeof(DateTime), "date" },
            { typeof(DateTimeOffset), "time with time zone" },
            { typeof(byte[]), "bytea" },
            { typeof(byte[][]), "bytea[]" },
            { typeof(byte?), null },
            { typeof(sbyte?), null },
            { typeof(short?), "smallint" },
            { typeof(ushort?), "smallint" },
            { typeof(int?), "integer" },
            { typeof(uint?), "integer" },
            { typeof(long?), "bigint" },
            { typeof(ulong?), "bigint" },
            { typeof(float?), "real" },
            { typeof(double?), "double precision" },
            { typeof(decimal?), "money" },
            { typeof(bool?), "boolean" },
            { typeof(char?), "character" },
            { typeof(Guid?), "uuid" },
            { typeof(DateTime?), "date" },
            { typeof(DateTimeOffset?), "time with time zone" },
            { typeof(string[]), "text[]" },
            { typeof(long[]), "bigint[]" },
            { typeof(long?[]), "bigint[]" },
            { typeof(int[]), "integer[]" },
            { typeof(int?[]), "integer[]" },
            { typeof(short[]), "smallint[]" },
            { typeof(short?[]), "smallint[]" },

        };
        public IForeignKey[] ForeignKeys { get; init; } = Array.Empty<IForeignKey>();
        /// <summary>
        /// First foreign key, or null when ForeignKeys is empty.
        /// </summary>
        public IForeignKey ForeignKey => ForeignKeys.FirstOrDefault();
        public Type Type { get; } = typeof(Ttype);
        /// <summary>
        /// Name also becomes the parameter name of every Parameter built here; IsPrimaryKey
        /// defaults to false.
        /// </summary>
        public TableColumn( string Name, bool IsPrimaryKey = false)
        {
            this.Name = Name;
            this.IsPrimaryKey = IsPrimaryKey;
        }
        public long ColumnVersion { get; set; }

        public Order GetDecendingOrder()
        {
            // Order carries the column name in its Type field; ascending and descending orders
            // differ only in the flag.
            return new Order() { Assending = false, Type = this.Name };
        }
        public Order GetAssendingOrder()
        {
            return new Order() { Assending = true, Type = this.Name };
        }

        /// <summary>
        /// Typed default; GetDefault returns it boxed and GetDefaultStr renders it as SQL text.
        /// </summary>
        public Ttype DefaultValue { get; set; }

        public string Name { get; set; }
        public bool IsPrimaryKey { get; set; }

        public object GetDefault() {
            return this.DefaultValue;
        }
        /// <summary>
        /// Renders DefaultValue as SQL literal text, returning null for no default and otherwise
        /// choosing a form by type in the order below; Guid, char and DateTimeOffset values are
        /// quoted with doubled inner quotes, and anything else uses invariant-culture text, so 1.5
        /// stays 1.5 and not 1,5.
        /// </summary>
        public string GetDefaultStr() {
            if (this.DefaultValue is null)
                return null;
            // Any DateTime default, whatever its value, becomes CURRENT_DATE.
            if (DefaultValue is DateTime) {
                return "CURRENT_DATE"; 
            }
            // Embedded single quotes are doubled, so O'Brien becomes 'O''Brien'::text.
            if (this.Type.FullName == typeof(string).FullName)
                return $"'{this.DefaultValue.ToString().Replace("'", "''")}'::text";
            // Arrays become a braced literal with a cast, e.g. long[] {1, 2} gives '{1,
            // 2}'::bigint[]; enum elements are matched by their underlying type, and any other
            // element type, nullable ones included since their Name is Nullable`1, gives null.
            if (this.Type.IsArray)
            {
                var type = this.Type.GetElementType();
                if (type.IsEnum)
                {
                    type = type.GetEnumUnderlyingType();
                }
                if (type.Name == typeof(long).Name)
                {
                    return $"'{{{string.Join(", ", this.DefaultValue as long[])}}}'::bigint[]";
                }
                else if (type.Name == typeof(int).Name)
                {
                    return $"'{{{string.Join(", ", this.DefaultValue as int[])}}}'::integer[]";
                }
                else if (type.Name == typeof(short).Name)
                {
                    return $"'{{{string.Join(", ", this.DefaultValue as short[])}}}'::smallint[]";
                }
                else
                    return null;
            }
            else if (this.Type.IsEnum || Ext.IsNullableEnum(this.Type))
            {
                // Enums are written as their number after conversion to the underlying type; e.g.
                // the value 3 of an int-backed enum gives 3.
                return $"{Convert.ChangeType(this.DefaultValue, this.GetDatabaseType())}";
            }
            else if (this.DefaultValue is Guid || this.DefaultValue is char || this.DefaultValue is DateTimeOffset)
                return $"'{Convert.ToString(this.DefaultValue, CultureInfo.InvariantCulture).Replace("'", "''")}'";
            else
                return Convert.ToString(this.DefaultValue, CultureInfo.InvariantCulture);

        }
        /// <summary>
        /// Reduces the column type to the type the database stores: an enum or nullable enum
        /// becomes its underlying integer type, an array of either becomes an array of that type
        /// (an int-backed enum?[] gives int[]), and anything else is returned unchanged.
        /// </summary>
        public Type GetDatabaseType()
        {
            if (this.Type.IsEnum)
            {
                return this.Type.GetEnumUnderlyingType();
            }
            else if (Ext.IsNullableEnum(this.Type))
            {
                return Nullable.GetUnderlyingType(this.Type).GetEnumUnderlyingType();

            }
            else if (this.Type.IsArray)
            {
                var type = this.Type.GetElementType();
                if (type.IsEnum)
                {
                    return type.GetEnumUnderlyingType().MakeArrayType();
                }
                else if (Ext.IsNullableEnum(type))
                {
                    return Nullable.GetUnderlyingType(type).GetEnumUnderlyingType().MakeArrayType();

                }
            }
            return this.Type;
        }
        public string GetDatabaseTypeStr()
        {
            
            // E.g. a short-backed enum column resolves to short and so to "smallint".
            return typestrmap[GetDatabaseType()];
        }
        public Parameter CreateDefaultParameter([DisallowNull] string sign = "=")
        {
            // DefaultValue is passed as is, so a null default fails at the GetType call in
            // CreateParameter.
            return this.CreateParameter(this.DefaultValue, sign);
        }
        public Parameter CreateParameter([DisallowNull] Ttype Value, [DisallowNull] string sign = "=")
        {
            // Uses the runtime type of the value, not Ttype: a non-null int? value reports int,
            // and a null value throws NullReferenceException here despite DisallowNull, which only
            // guides analysis.
            var type = Value.GetType();
            Tuple<System.Data.DbType, NpgsqlTypes.NpgsqlDbType> mapping;
            if(type.IsEnum)
            {
                // Scalar enums are sent as their underlying number with that type's mapping; a
                // byte-backed enum therefore gets Unknown.
                type = type.GetEnumUnderlyingType();
                mapping = this.typemap[type];
                return new Parameter()
                {
                    PGParameter = new Npgsql.NpgsqlParameter(Name, Convert.ChangeType(Value, type))
                    {
                        DbType = mapping.Item1,
                        NpgsqlDbType = mapping.Item2
                    },
                    Sign = sign
                };
            }
            else if (type.IsArray)
            {
                type = type.GetElementType();
                if (type.IsEnum || Ext.IsNullableEnum(type)) {
                    // Nullable enum elements are unwrapped first, then reduced to the underlying
                    // type; the mapping is read for an array of it, e.g. int[] for an int-backed
                    // enum, and the indexer throws if that array type is not in typemap.
                    type = (Nullable.GetUnderlyingType(type) ?? type).GetEnumUnderlyingType();
                    mapping = typemap[type.MakeArrayType()];
                    var EnumArray = Ext.Cast<Ttype, Enum>(Value);
                    // Each element becomes a nullable number of the underlying width, keeping
                    // nulls, e.g. an int-backed {A = 1, B = 2} gives int?[] {1, 2} sent as Integer
                    // | Array; other underlying types fall out of the switch and continue below.
                    switch (type.FullName)
                    {
                        case "System.Int64": return new Parameter()
                        {
                            PGParameter = new Npgsql.NpgsqlParameter(this.Name, Array.ConvertAll(EnumArray, value => value == null ? null : (long?)Convert.ToInt64(value)))
                            {
                                DbType = mapping.Item1,
                                NpgsqlDbType = mapping.Item2
                            },
                            Sign = sign
                        };
                        case "System.Int32": return new Parameter()
                        {
                            PGParameter = new Npgsql.NpgsqlParameter(Name, Array.ConvertAll(EnumArray, value => value == null ? null : (int?)Convert.ToInt32(value)))
                            {
                                DbType = mapping.Item1,
                                NpgsqlDbType = mapping.Item2
                            },
                            Sign = sign
                        };
                        case "System.Int16": return new Parameter()
                        {
                            PGParameter = new Npgsql.NpgsqlParameter(Name, Array.ConvertAll(EnumArray, value => value == null ? null : (short?)Convert.ToInt16(value)))
                            {
                                DbType = mapping.Item1,
                                NpgsqlDbType = mapping.Item2
                            },
                            Sign = sign
                        };
                    }
                }
                // For enum arrays not handled above this is the array of the underlying type; for
                // other arrays it rebuilds the original array type, e.g. byte[][] from its byte[]
                // element.
                type = type.MakeArrayType();
                typemap.TryGetValue(type, out mapping);


            }
            // A type absent from typemap, such as a custom class, leaves mapping null and takes
            // the branch below.
            typemap.TryGetValue(type, out mapping);


            // Without a mapping the parameter carries only name and value, leaving Npgsql to infer
            // the database type.
            if (mapping == null)
                return new Parameter()
                {
                    PGParameter = new Npgsql.NpgsqlParameter(Name, Value),
                    Sign = sign
                };

            return new Parameter()
            {
                PGParameter = new Npgsql.NpgsqlParameter(Name, Value)
                {
                    DbType = mapping.Item1,
                    NpgsqlDbType = mapping.Item2
                },
                Sign = sign
            };
        }
        /// <summary>
        /// Sends the value unchanged as jsonb, bypassing typemap, so converting the value is left
        /// to Npgsql.
        /// </summary>
        public Parameter CreateJsonParameter([DisallowNull] Ttype value, [DisallowNull] string sign = "=")
        {
            return new Parameter()
            {
                PGParameter = new Npgsql.NpgsqlParameter(Name, value)
                {
                    NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Jsonb
                },
                Sign = sign
            };
        }
    }
}
