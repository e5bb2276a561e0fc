using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Shell {
/// The config database (d.bin) over Microsoft.Data.Sqlite.
public class SqliteDatabase {
	string _file;
	SqliteConnection _conn;

	public SqliteDatabase(string file) {
		_file = file;
	}

	/// "" when open, else the error.
	public string Open() {
		try {
			_conn = new SqliteConnection("Data Source=" + _file + ";Pooling=False");
			_conn.Open();
			return string.Empty;
		}
		catch (Exception e) {
			return e.Message;
		}
	}

	public void Close() {
		_conn.Close();
	}

	public DataTable ExecuteQuery(string sql) {
		return ExecuteQuery(sql, null);
	}

	/// columns, when given, gets the result's column names.
	public DataTable ExecuteQuery(string sql, List<string> columns) {
		var cmd = _conn.CreateCommand();
		cmd.CommandText = sql;
		var reader = cmd.ExecuteReader();
		for (int i = 0; columns != null && i < reader.FieldCount; i++) {
			columns.Add(reader.GetName(i));
		}
		return new DataTable(reader);
	}
}

public class DataTable {
	SqliteDataReader _reader;

	public DataTable(SqliteDataReader reader) {
		_reader = reader;
	}

	/// Moves to the next row; false at the end.
	public bool Read() {
		if (_reader.Read())
			return true;
		_reader.Close();
		return false;
	}

	public string GetString(string column) {
		return Convert.ToString(_reader[column]);
	}
}

} // namespace Shell
