// Stand-in for the SqlBulkTools package, which the package registry here does not serve. It holds
// only the members SmsService calls, and writes each item of the collection as one row of the table
// through parameterized INSERT commands on the caller's connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace SqlBulkTools
{
    public class BulkOperations
    {
        public BulkOperation<T> Setup<T>() => new BulkOperation<T>();
    }

    public class BulkOperation<T>
    {
        private IEnumerable<T> _items;
        private string _table;
        private PropertyInfo[] _columns;

        public BulkOperation<T> ForCollection(IEnumerable<T> items)
        {
            _items = items;
            return this;
        }

        public BulkOperation<T> WithTable(string table)
        {
            _table = table;
            return this;
        }

        // One column per public property of value type or string, named as the property.
        public BulkOperation<T> AddAllColumns()
        {
            _columns = typeof(T).GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string)).ToArray();
            return this;
        }

        public BulkOperation<T> BulkInsert() => this;

        // Opens a closed connection, so that it joins the caller's TransactionScope.
        public void Commit(SqlConnection connection)
        {
            if (connection.State == ConnectionState.Closed)
                connection.Open();
            var sql = $"INSERT INTO [{_table}] ({string.Join(", ", _columns.Select(c => $"[{c.Name}]"))}) " +
                      $"VALUES ({string.Join(", ", _columns.Select(c => "@" + c.Name))})";
            foreach (var item in _items)
            {
                using (var command = new SqlCommand(sql, connection))
                {
                    foreach (var column in _columns)
                        command.Parameters.AddWithValue("@" + column.Name, column.GetValue(item) ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
