/*
 * Runs each statement on its own short-lived connection, binding arguments by position as p0, p1
 * and so on. The reflection helpers treat a class's public fields of simple type as same-named
 * columns, so Insert and Update build their SQL from the object and ToObject copies a row back
 * into one. Open reads OnTimeDatabase.ConnectionString on every call, so that must be set before
 * any query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace Telrino.OnTime.DataLayer
{
  /// <summary>
  /// Runs parameterised SQL (@p0, @p1, ...) on the connection of the latest OnTimeDatabase, and maps
  /// rows to the data classes, whose public fields carry the column names.
  /// </summary>
  internal static class Db
  {
    internal static NpgsqlConnection Open()
    {
      NpgsqlConnection connection = new NpgsqlConnection(OnTimeDatabase.ConnectionString);
      connection.Open();
      return connection;
    }

    private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
    {
      NpgsqlCommand command = new NpgsqlCommand(sql, connection);
      for (int i = 0; i < args.Length; i++)
      {
        object value = args[i];
        // Enum and byte arguments are bound as their int value, e.g. ItemTypes.Feature as 1 and a
        // byte PercentComplete of 50 as 50.
        if (value is Enum || value is byte)
        {
          value = Convert.ToInt32(value);
        }
        // The parameter is named without the @ that the SQL uses; a null argument becomes DBNull,
        // i.e. SQL NULL.
        command.Parameters.AddWithValue("p" + i, value ?? DBNull.Value);
      }
      return command;
    }

    internal static DataSet Query(string sql, params object[] args)
    {
      using (NpgsqlConnection connection = Open())
      using (NpgsqlCommand command = Command(connection, sql, args))
      {
        DataSet ds = new DataSet();
        new NpgsqlDataAdapter(command).Fill(ds);
        return ds;
      }
    }

    internal static object Scalar(string sql, params object[] args)
    {
      using (NpgsqlConnection connection = Open())
      using (NpgsqlCommand command = Command(connection, sql, args))
      {
        return command.ExecuteScalar();
      }
    }

    internal static int Execute(string sql, params object[] args)
    {
      using (NpgsqlConnection connection = Open())
      using (NpgsqlCommand command = Command(connection, sql, args))
      {
        return command.ExecuteNonQuery();
      }
    }

    /// <summary>Now, to the microsecond PostgreSQL keeps, so a value read back compares equal.</summary>
    internal static DateTime Now()
    {
      // Integer division drops the last tick digit, e.g. ticks ending 1234567 become 1234560;
      // ItemSql.Update compares this value in a WHERE, so it must survive the round trip
      // unchanged.
      return new DateTime(DateTime.Now.Ticks / 10 * 10);
    }

    private static List<FieldInfo> Columns(Type type, string key)
    {
      // Lists, UserSettings and other object fields are skipped; the key field is left out when
      // named, as Insert and Update need.
      return type.GetFields().Where(f => f.Name != key && (f.FieldType.IsPrimitive || f.FieldType.IsEnum
        || f.FieldType == typeof(string) || f.FieldType == typeof(DateTime))).ToList();
    }

    internal static T ToObject<T>(DataRow row) where T : new()
    {
      T item = new T();
      foreach (FieldInfo field in Columns(typeof(T), null))
      {
        // A column missing from the row, or NULL in it, leaves the field at its initializer value.
        if (row.Table.Columns.Contains(field.Name) && row[field.Name] != DBNull.Value)
        {
          object value = row[field.Name];
          // Convert.ChangeType cannot produce an enum, so an int 1 in FilterType goes through
          // Enum.ToObject to FilterTypes.Feature.
          field.SetValue(item, field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, value) : Convert.ChangeType(value, field.FieldType));
        }
      }
      return item;
    }

    internal static T Get<T>(string sql, params object[] args) where T : new()
    {
      DataTable table = Query(sql, args).Tables[0];
      // No row gives default(T), which is null for a class.
      return table.Rows.Count == 0 ? default(T) : ToObject<T>(table.Rows[0]);
    }

    /// <summary>Inserts the item's fields into table and returns the new key.</summary>
    internal static int Insert(string table, string key, object item)
    {
      List<FieldInfo> fields = Columns(item.GetType(), key);
      // Columns and parameters share the field order, so three fields give ("A", "B", "C") VALUES
      // (@p0, @p1, @p2).
      string sql = "INSERT INTO \"" + table + "\" (" + string.Join(", ", fields.Select(f => "\"" + f.Name + "\""))
        + ") VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ") RETURNING \"" + key + "\"";
      return Convert.ToInt32(Scalar(sql, fields.Select(f => f.GetValue(item)).ToArray()));
    }

    /// <summary>
    /// Writes the item's fields to its row; with a condition, only where that also holds. Returns
    /// the rows changed.
    /// </summary>
    internal static int Update(string table, string key, object item, string condition = null, object conditionValue = null)
    {
      List<FieldInfo> fields = Columns(item.GetType(), key);
      List<object> args = fields.Select(f => f.GetValue(item)).ToList();
      // The key parameter follows the field parameters: with four fields it is @p4, and a
      // condition value becomes @p5.
      string sql = "UPDATE \"" + table + "\" SET " + string.Join(", ", fields.Select((f, i) => "\"" + f.Name + "\" = @p" + i))
        + " WHERE \"" + key + "\" = @p" + args.Count;
      // The key must name a public field of the item, since its value is read by that name.
      args.Add(item.GetType().GetField(key).GetValue(item));
      if (condition != null)
      {
        sql += " AND \"" + condition + "\" = @p" + args.Count;
        args.Add(conditionValue);
      }
      return Execute(sql, args.ToArray());
    }
  }
}
