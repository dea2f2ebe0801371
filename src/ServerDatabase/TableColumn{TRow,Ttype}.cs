/*
 * Describes one typed column of a PostgreSQL table: its name, primary-key flag, default value and
 * optional foreign key, with the CLR type fixed by Ttype. Two lookup tables translate CLR types
 * into Npgsql parameter types and into PostgreSQL type names. Enums are stored as their underlying
 * integer type. GetDatabaseType does that reduction for the type-name lookup, GetDefaultStr
 * renders the default as an SQL literal, and CreateParameter converts values before choosing a
 * mapping. Each created Parameter pairs an NpgsqlParameter named after the column with a
 * comparison sign.
 */
using Npgsql;
using NpgsqlTypes;
using ServerDatabase.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
namespace ServerDatabase
{
    /// <summary>
    /// The primary-constructor arguments Name and IsPrimaryKey only seed the settable properties of
    /// the same names below; after construction the column's identity lives in those properties.
    /// </summary>
    public class TableColumn<TRow, Ttype>(string Name, bool IsPrimaryKey = false) : ITableColumn where TRow : class, new()
    {
        private object _defalt;
        /// <summary>
        /// Fixed from the generic argument, so it is the declared type (for example int? or an
        /// enum), not the runtime type of a particular value; CreateParameter uses the runtime type
        /// instead.
        /// </summary>
        public Type Type { get; } = typeof(Ttype);

        /// <summary>
        /// Maps CLR types to the DbType and NpgsqlDbType set on parameters. Array entries combine
        /// the Array flag with the element's type, so int[] becomes Array|Integer. Enum types have
        /// no entries, so they must be reduced to their underlying integer type before lookup.
        /// </summary>
        private readonly Dictionary<Type, Tuple<DbType, NpgsqlDbType>> typemap =
            new()
            {
                { typeof(byte), new(DbType.Byte, NpgsqlDbType.Unknown)},
                { typeof(sbyte), new(DbType.SByte, NpgsqlDbType.Unknown)},
                { typeof(short), new(DbType.Int16, NpgsqlDbType.Smallint)},
                { typeof(ushort), new(DbType.UInt16, NpgsqlDbType.Smallint)},
                { typeof(int), new(DbType.Int32, NpgsqlDbType.Integer)},
                { typeof(uint), new(DbType.UInt32, NpgsqlDbType.Integer)},
                { typeof(long), new(DbType.Int64, NpgsqlDbType.Bigint)},
                { typeof(ulong), new(DbType.UInt64, NpgsqlDbType.Bigint)},
                { typeof(float), new(DbType.Single, NpgsqlDbType.Real)},
                { typeof(double), new(DbType.Double, NpgsqlDbType.Double)},
                { typeof(decimal), new(DbType.Decimal, NpgsqlDbType.Money)},
                { typeof(bool), new(DbType.Boolean, NpgsqlDbType.Boolean) },
                { typeof(string), new(DbType.String, NpgsqlDbType.Text)},
                { typeof(char), new(DbType.StringFixedLength, NpgsqlDbType.Char)},
                { typeof(Guid), new(DbType.Guid, NpgsqlDbType.Uuid)},
                { typeof(DateTime), new(DbType.DateTime, NpgsqlDbType.Date)},
                { typeof(DateTimeOffset), new(DbType.DateTimeOffset, NpgsqlDbType.TimeTz)},
                { typeof(byte[]), new(DbType.Binary, NpgsqlDbType.Bytea)},
                { typeof(byte[][]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Bytea)},

                { typeof(byte?), new(DbType.Byte, NpgsqlDbType.Unknown)},
                { typeof(sbyte?), new(DbType.SByte, NpgsqlDbType.Unknown)},
                { typeof(short?), new(DbType.Int16, NpgsqlDbType.Smallint)},
                { typeof(ushort?), new(DbType.UInt16, NpgsqlDbType.Smallint)},
                { typeof(int?), new(DbType.Int32, NpgsqlDbType.Integer)},
                { typeof(uint?), new(DbType.UInt32, NpgsqlDbType.Integer)},
                { typeof(long?), new(DbType.Int64, NpgsqlDbType.Bigint)},
                { typeof(ulong?), new(DbType.UInt64, NpgsqlDbType.Bigint)},
                { typeof(float?), new(DbType.Single, NpgsqlDbType.Real)},
                { typeof(double?), new(DbType.Double, NpgsqlDbType.Double)},
                { typeof(decimal?), new(DbType.Decimal, NpgsqlDbType.Money)},
                { typeof(bool?), new(DbType.Boolean, NpgsqlDbType.Boolean) },
                { typeof(char?), new(DbType.StringFixedLength, NpgsqlDbType.Char)},
                { typeof(Guid?), new(DbType.Guid, NpgsqlDbType.Uuid)},
                { typeof(DateTime?), new(DbType.DateTime, NpgsqlDbType.Uuid)},
                { typeof(DateTimeOffset?), new(DbType.DateTimeOffset, NpgsqlDbType.TimeTz)},

                { typeof(string[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Text)},
                { typeof(long[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Bigint)},
                { typeof(long?[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Bigint)},

                { typeof(int[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Integer)},
                { typeof(int?[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Integer)},

                { typeof(short[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Smallint)},
                { typeof(short?[]), new(DbType.Object, NpgsqlDbType.Array|NpgsqlDbType.Smallint)},
            };
        /// <summary>
        /// PostgreSQL type names for the same CLR keys, read by GetDatabaseTypeStr; byte and sbyte,
        /// nullable or not, map to null rather than to a name.
        /// </summary>
        private readonly Dictionary<Type, string> typestrmap =
            new()
            {
                { typeof(byte), null},
                { typeof(sbyte), null},
                { typeof(short), "smallint"},
                { typeof(ushort), "smallint"},
                { typeof(int), "integer"},
                { typeof(uint), "integer"},
                { typeof(long), "bigint"},
                { typeof(ulong), "bigint"},
                { typeof(float), "real"},
                { typeof(double), "double precision"},
                { typeof(decimal), "money"},
                { typeof(bool), "boolean" },
                { typeof(string), "text"},
                { typeof(char), "character"},
                { typeof(Guid), "uuid"},
                { typeof(DateTime), "date"},
                { typeof(DateTimeOffset), "time with time zone"},
                { typeof(byte[]), "bytea"},
                { typeof(byte[][]), "bytea[]"},

                { typeof(byte?), null},
                { typeof(sbyte?), null},
                { typeof(short?), "smallint"},
                { typeof(ushort?), "smallint"},
                { typeof(int?), "integer"},
                { typeof(uint?), "integer"},
                { typeof(long?), "bigint"},
                { typeof(ulong?), "bigint"},
                { typeof(float?), "real"},
                { typeof(double?), "double precision"},
                { typeof(decimal?), "money"},
                { typeof(bool?), "boolean" },
                { typeof(char?), "character"},
                { typeof(Guid?), "uuid"},
                { typeof(DateTime?), "date"},
                { typeof(DateTimeOffset?), "time with time zone"},

                { typeof(string[]), "text[]"},
                { typeof(long[]), "bigint[]"},
                { typeof(long?[]), "bigint[]"},

                { typeof(int[]), "integer[]"},
                { typeof(int?[]), "integer[]"},

                { typeof(short[]), "smallint[]"},
                { typeof(short?[]), "smallint[]"},
            };

        /// <summary>
        /// Optional foreign key relation.
        /// </summary>
        public IForeignKey ForeignKey { get; init; }
        public long ColumnVersion { get; set; }

        /// <summary>
        /// Both order helpers identify the column by Name; only the Assending flag differs.
        /// </summary>
        public Order GetDecendingOrder()
        {
            return new() { Assending = false, Type = Name };
        }
        public Order GetAssendingOrder()
        {
            return new() { Assending = true, Type = Name };
        }

        public Ttype DefaultValue { get; set; }
        public string Name { get; set; } = Name;
        public bool IsPrimaryKey { get; set; } = IsPrimaryKey;

        /// <summary>
        /// Boxes DefaultValue, so a null default of a nullable Ttype comes back as null.
        /// </summary>
        public object GetDefault() => DefaultValue;

        /// <summary>
        /// Produces the SQL text for the column's DEFAULT, or null when there is none. The checks
        /// run in order and the first match wins, so a DateTime default never reaches the general
        /// formatting at the end.
        /// </summary>
        public string GetDefaultStr()
        {
            if (DefaultValue == null)
            {
                return null;
            }
            if (DefaultValue is DateTime)
            {
                // Any DateTime default, whatever its value, becomes the current-date expression.
                return "CURRENT_DATE";
            }
            if (Type.FullName == typeof(string).FullName)
            {
                // Single quotes are doubled before wrapping: a default of don't gives
                // 'don''t'::text.
                return "'" + DefaultValue.ToString().Replace("'", "''") + "'::text";
            }
            if (Type.IsArray)
            {
                // Enum element types are reduced to their underlying type, and the comparison
                // below is by type Name, so an array of long-backed enums takes the bigint branch.
                Type elementType = Type.GetElementType();
                if (elementType.IsEnum)
                {
                    elementType = elementType.GetEnumUnderlyingType();
                }
                if (elementType.Name == typeof(long).Name)
                {
                    // Example: a long[] default of {1, 2} gives '{1, 2}'::bigint[].
                    return "'{" + string.Join(", ", DefaultValue as long[]) + "}'::bigint[]";
                }
                else if (elementType.Name == typeof(int).Name)
                {
                    return "'{" + string.Join(", ", DefaultValue as int[]) + "}'::integer[]";
                }
                else if (elementType.Name == typeof(short).Name)
                {
                    return "'{" + string.Join(", ", DefaultValue as short[]) + "}'::smallint[]";
                }
                // Array element types other than long, int and short produce no default text.
                return null;
            }
            if (Type.IsEnum || Type.IsNullableEnum())
            {
                // Enum defaults are written as their number: the boxed enum is converted to the
                // integral type from GetDatabaseType, so a member whose value is 3 gives 3.
                return $"{Convert.ChangeType(DefaultValue, GetDatabaseType())}";
            }
            if (DefaultValue is Guid || DefaultValue is char || DefaultValue is DateTimeOffset)
            {
                // Guid, char and DateTimeOffset defaults are quoted literals; formatting uses the
                // invariant culture and embedded quotes are doubled.
                return "'" + Convert.ToString(DefaultValue, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
            // Remaining types, numbers among them, are written unquoted with invariant formatting,
            // so 1.5 stays 1.5 under any current culture.
            return Convert.ToString(DefaultValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks if the underlying type is enum or nullable enum and return its database representation.
        /// </summary>
        public Type GetDatabaseType()
        {
            Type currenttype = Type;
            if (currenttype.IsEnum)
            {
                return currenttype.GetEnumUnderlyingType();
            }
            if (currenttype.IsNullableEnum())
            {
                return Nullable.GetUnderlyingType(currenttype).GetEnumUnderlyingType();
            }
            // Arrays of enums or nullable enums become arrays of the plain underlying type, e.g.
            // an int-backed enum array yields int[]; other arrays and non-enum types are returned
            // unchanged.
            if (currenttype.IsArray)
            {
                Type elementType = currenttype.GetElementType();
                if (elementType.IsEnum)
                {
                    return elementType.GetEnumUnderlyingType().MakeArrayType();
                }
                else if (elementType.IsNullableEnum())
                {
                    return Nullable.GetUnderlyingType(elementType).GetEnumUnderlyingType().MakeArrayType();
                }
            }
            return currenttype;
        }

        public string GetDatabaseTypeStr()
        {
            // The indexer throws KeyNotFoundException for a type with no entry, and byte or sbyte
            // yield null.
            return typestrmap[GetDatabaseType()];
        }

        /// <summary>
        /// Passes DefaultValue straight to CreateParameter, so a null default arrives there as a
        /// null Value.
        /// </summary>
        public Parameter CreateDefaultParameter([DisallowNull] string sign = "=")
            => CreateParameter(DefaultValue, sign);

        public Parameter CreateParameter([DisallowNull] Ttype Value, [DisallowNull] string sign = "=")
        {
            // The runtime type is used, so an int? holding a value reports int. DisallowNull is
            // only a compile-time annotation: a null Value throws NullReferenceException here.
            Type current = Value.GetType();

            if (current.IsEnum)
            {
                // A single enum value is sent as its underlying integer, e.g. a short-backed enum
                // becomes an Int16 parameter typed Smallint.
                current = current.GetEnumUnderlyingType();
                Tuple<DbType, NpgsqlDbType> mapping = typemap[current];
                return new Parameter
                {
                    PGParameter = new NpgsqlParameter(Name, Convert.ChangeType(Value, current))
                    {
                        DbType = mapping.Item1,
                        NpgsqlDbType = mapping.Item2
                    },
                    Sign = sign
                };
            }
            else if (current.IsArray)
            {
                current = current.GetElementType();
                if (current.IsEnum || current.IsNullableEnum())
                {
                    // Nullable enum elements are unwrapped before taking the underlying type, so
                    // E[] and E?[] reach the same integer type.
                    current = (Nullable.GetUnderlyingType(current) ?? current).GetEnumUnderlyingType();
                    // The mapping is looked up for the plain array type, e.g. long[] giving
                    // Array|Bigint.
                    Tuple<DbType, NpgsqlDbType> mapping = typemap[current.MakeArrayType()];
                    Enum[] enumArray = Value.Cast<Ttype, Enum>();
                    // Only long, int and short underlying types are converted here, into nullable
                    // integer arrays that keep null elements as null; other underlying types leave
                    // the switch and go through the general lookup below with the array of the
                    // underlying type.
                    switch (current.FullName)
                    {
                        case "System.Int64":
                            return new Parameter
                            {
                                PGParameter = new NpgsqlParameter(Name, Array.ConvertAll(enumArray, value => value == null ? null : (long?)Convert.ToInt64(value)))
                                {
                                    DbType = mapping.Item1,
                                    NpgsqlDbType = mapping.Item2
                                },
                                Sign = sign
                            };
                        case "System.Int32":
                            return new Parameter
                            {
                                PGParameter = new NpgsqlParameter(Name, Array.ConvertAll(enumArray, value => value == null ? null : (int?)Convert.ToInt32(value)))
                                {
                                    DbType = mapping.Item1,
                                    NpgsqlDbType = mapping.Item2
                                },
                                Sign = sign
                            };
                        case "System.Int16":
                            return new Parameter
                            {
                                PGParameter = new NpgsqlParameter(Name, Array.ConvertAll(enumArray, value => value == null ? null : (short?)Convert.ToInt16(value)))
                                {
                                    DbType = mapping.Item1,
                                    NpgsqlDbType = mapping.Item2
                                },
                                Sign = sign
                            };
                    }
                }
                // Rebuilds the array type from the possibly reduced element type so it can match
                // keys such as int[] in typemap.
                current = current.MakeArrayType();
            }
            // Types without a mapping get a parameter with no explicit DbType or NpgsqlDbType,
            // leaving type inference to Npgsql.
            typemap.TryGetValue(current, out Tuple<DbType, NpgsqlDbType> tuple);
            if (tuple == null)
            {
                return new Parameter
                {
                    PGParameter = new NpgsqlParameter(Name, Value),
                    Sign = sign
                };
            }
            return new Parameter
            {
                PGParameter = new NpgsqlParameter(Name, Value)
                {
                    DbType = tuple.Item1,
                    NpgsqlDbType = tuple.Item2
                },
                Sign = sign
            };
        }

        /// <summary>
        /// Sends the value typed as jsonb, skipping typemap and the enum conversion that
        /// CreateParameter applies.
        /// </summary>
        public Parameter CreateJsonParameter([DisallowNull] Ttype value, [DisallowNull] string sign = "=")
        {
            return new Parameter
            {
                PGParameter = new NpgsqlParameter(Name, value)
                {
                    NpgsqlDbType = NpgsqlDbType.Jsonb,
                },
                Sign = sign
            };
        }
    }
}
