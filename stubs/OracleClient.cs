// Stand-in for Oracle's client (System.Data.OracleClient) and server: hands the SQL on to PostgreSQL through Npgsql.
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.OracleClient {

  /// <summary>
  /// This stub defines only three members, whereas System.Data.OracleClient's OracleType also has
  /// Number, DateTime and many others.
  /// </summary>
  public enum OracleType { Blob, Clob, VarChar }

  public class OracleException : DbException
  {
    internal OracleException(int aCode, string aText) :
      base(String.Format("ORA-{0:D5}: {1}", aCode, aText))
    {
      Code = aCode;
    }

    public int Code { get; }

    internal static OracleException From(PostgresException aException)
    {
      switch (aException.SqlState) {
        case "28P01":
          return new OracleException(1017, "invalid username/password; logon denied");
        case "3D000":
          return new OracleException(12154, "TNS:could not resolve the connect identifier specified");
        case "23503":
          return new OracleException(2292, String.Format("integrity constraint ({0}.{1}) violated - child record found",
            aException.SchemaName, aException.ConstraintName).ToUpper());
        default:
          return new OracleException(0, aException.Message);
      }
    }
  }

  public class OracleConnection
  {
    private NpgsqlConnection fConnection = new NpgsqlConnection();

    public string ConnectionString { get; set; }
    public string DataSource => Value("Data Source");
    public ConnectionState State => fConnection.State;

    private string Value(string aKey)
    {
      object value;
      new DbConnectionStringBuilder { ConnectionString = ConnectionString }.TryGetValue(aKey, out value);
      return value as string;
    }

    public void Open()
    {
      fConnection.ConnectionString = new NpgsqlConnectionStringBuilder {
        Host = "localhost", Database = DataSource, Username = Value("User Id"), Password = Value("Password")
      }.ConnectionString;
      // This stub opens a PostgreSQL database on localhost, named by Data Source. The real client
      // instead connects to an Oracle server resolved from that data source.
      OracleCommand.Run(() => { fConnection.Open(); return 0; });
    }

    public void Close() => fConnection.Close();
    public OracleCommand CreateCommand() => new OracleCommand { Connection = fConnection };
  }

  public class OracleCommand : NpgsqlCommand
  {
    // Oracle takes a name with '#' unquoted, PostgreSQL only quoted.
    public override string CommandText {
      get { return base.CommandText; }
      set { base.CommandText = Regex.Replace(value ?? "", @"'[^']*'|\w+#[\w#]*", m => m.Value[0] == '\'' ? m.Value : "\"" + m.Value.ToLower() + "\""); }
    }

    internal static T Run<T>(Func<T> aAction)
    {
      try {
        return aAction();
      } catch (PostgresException ex) {
        throw OracleException.From(ex);
      }
    }

    public override int ExecuteNonQuery() => Run(() => base.ExecuteNonQuery());
    public new OracleDataReader ExecuteReader() => Run(() => new OracleDataReader(base.ExecuteReader()));
  }

  public static class OracleParameters
  {
    /// <summary>
    /// The size argument is ignored in this stub. The real overload of Add that takes a size sets
    /// the parameter's Size.
    /// </summary>
    public static NpgsqlParameter Add(this NpgsqlParameterCollection aParameters, string aName, OracleType aType, int aSize = 0) =>
      aParameters.Add(aName, aType == OracleType.Blob ? NpgsqlDbType.Bytea : NpgsqlDbType.Text);
  }

  // Takes all rows at once: Oracle runs a command while a reader is open, PostgreSQL doesn't.
  public class OracleDataReader
  {
    private DataTable fTable = new DataTable();
    private string[] fTypes;
    private int fRow = -1;

    internal OracleDataReader(DbDataReader aReader)
    {
      fTypes = Enumerable.Range(0, aReader.FieldCount).Select(aReader.GetDataTypeName).ToArray();
      using (aReader) fTable.Load(aReader);
    }

    public bool Read() => ++fRow < fTable.Rows.Count;
    /// <summary>
    /// Close does nothing in this stub. In System.Data.OracleClient, Close closes the reader and
    /// frees its connection.
    /// </summary>
    public void Close() { }
    public object GetValue(int aIndex) => fTable.Rows[fRow][aIndex];
    public bool IsDBNull(int aIndex) => GetValue(aIndex) is DBNull;
    public long GetInt64(int aIndex) => Convert.ToInt64(GetValue(aIndex));
    public string GetString(int aIndex) => (string)GetValue(aIndex);
    public DateTime GetDateTime(int aIndex) => (DateTime)GetValue(aIndex);
    public int GetOrdinal(string aName) => fTable.Columns.IndexOf(aName);
    public string GetDataTypeName(int aIndex) => fTypes[aIndex] == "bytea" ? "BLOB" : fTypes[aIndex] == "text" ? "CLOB" : fTypes[aIndex].ToUpper();
    public OracleNumber GetOracleNumber(int aIndex) => new OracleNumber(Convert.ToDecimal(GetValue(aIndex)));

    // A CLOB's bytes are UTF-16, as Oracle's client gives them.
    public OracleLob GetOracleLob(int aIndex)
    {
      object value = GetValue(aIndex);
      return new OracleLob(value as byte[] ?? Encoding.Unicode.GetBytes((string)value));
    }
  }

  public class OracleLob : MemoryStream
  {
    internal OracleLob(byte[] aData) : base(aData) { }
  }

  public struct OracleNumber
  {
    public OracleNumber(double aValue) : this((decimal)aValue) { }
    internal OracleNumber(decimal aValue) { Value = aValue; }

    public decimal Value { get; }

    // Cuts toward zero after aPlaces decimals.
    public static OracleNumber Truncate(OracleNumber aNumber, int aPlaces)
    {
      decimal value = Math.Round(aNumber.Value, aPlaces);
      if (Math.Abs(value) > Math.Abs(aNumber.Value)) value -= Math.Sign(value) * new decimal(1, 0, 0, false, (byte)aPlaces);
      return new OracleNumber(value);
    }
  }

  public struct OracleString
  {
    private string fValue;
    public OracleString(string aValue) { fValue = aValue; }
    public override string ToString() => fValue;
  }
}
