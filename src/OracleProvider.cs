/*
 * Implements an Oracle-backed data provider: it turns object attribute values into SQL literals,
 * reads typed column values back, and opens or closes the connection with Oracle errors rethrown
 * as ProviderException. One OracleConnection and one command, both created in the constructor, are
 * reused by every operation, and fReader is the shared reader that GetValue reads from. Saving
 * builds an insert or update from the descriptor's attributes and incoming relationships, then
 * writes binary attributes in a second, parameterised update. Info blobs live in a prefixed
 * DB_Info table keyed by code and are replaced by a delete followed by an insert.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Globalization;
using System.IO;
using System.Text;
using OracleDS.Properties;
using Kernel;
using Kernel.Data;
using Kernel.Description;
using Attribute = Kernel.Description.Attribute;

namespace OracleDS {

  public partial class OracleProvider : CustomProvider, IDBImpExp 
  {
    public OracleProvider(DataManager aOwner) :
      base(aOwner)
    {
      fConnection = new OracleConnection();
      // The command is bound to the connection here, so every later CommandText assignment runs on
      // this same connection.
      fCommand = fConnection.CreateCommand();
    }

    /// <summary>
    /// Returns SQL literal text that is spliced directly into the insert and update statements. A
    /// null value gives "Null" unless the type code is Object, so Picture, RTFText and TimeSpan
    /// still reach the default branch.
    /// </summary>
    private string ValueToStr(Type aType, object aValue)
    {
      string result = "Null";

      object oracleValue = null;

      TypeCode myTypeCode = Type.GetTypeCode(aType);
      if (aValue == null && myTypeCode != TypeCode.Object) {
        return result;
      }
      switch (myTypeCode) {
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.Int32:
        case TypeCode.Int64:
          // Invariant culture keeps the digits free of locale group separators.
          return (aValue as IConvertible).ToString(CultureInfo.InvariantCulture);
        case TypeCode.Double:
          // The value is rounded to 15 decimal places and then passed through OracleNumber, and
          // the result is printed with invariant culture so the decimal separator is always a dot.
          OracleNumber val = new OracleNumber(Math.Round((double)aValue, 15));
          return val.Value.ToString(CultureInfo.InvariantCulture);
        case TypeCode.String:
          // Single quotes are doubled so the value stays inside the literal, e.g. O'Brien becomes
          // 'O''Brien'.
          oracleValue = new OracleString(aValue.ToString().Replace(@"'", @"''"));
          return "'" + oracleValue.ToString() + "'";
        case TypeCode.Boolean:
          // Booleans are written as 1 or 0.
          return (aValue as IConvertible).ToByte(CultureInfo.InvariantCulture).ToString();
        case TypeCode.DateTime:
          var str = @"To_Date('{0}', 'dd.mm.yyyy hh24:mi:ss')";
          var value = (DateTime)aValue;
          // The .NET pattern and the Oracle mask must describe the same layout (day.month.year
          // 24-hour time), or To_Date will misread the text.
          return String.Format(str, value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        default:
          if (aType.Equals(typeof(Picture))) {
            // LOB columns get empty locators here; their real content is written by the second
            // update in InternalSaveData.
            return @"EMPTY_BLOB()";
          } else if (aType.Equals(typeof(RTFText))) {
            return @"EMPTY_CLOB()";
          } else if (aType.Equals(typeof(TimeSpan)) && aValue != null) {
            // A TimeSpan is stored as total seconds, e.g. one and a half minutes gives 90;
            // GetValue reverses this.
            return ((TimeSpan)aValue).TotalSeconds.ToString(CultureInfo.InvariantCulture);
          } else if (oracleValue != null) {
            result = oracleValue.ToString();
          }
          return result;
      }
    }

    protected override string GetConnectionString()
    {
      return base.GetConnectionString() + fConnection.ConnectionString;
    }

    protected override void SetConnectionString(string aValue)
    {
      fConnection.ConnectionString = aValue;
    }

    protected override bool GetConnected()
    {
      // Any state other than Broken or Closed, such as Connecting or Fetching, counts as
      // connected.
      return fConnection.State != ConnectionState.Broken &&
             fConnection.State != ConnectionState.Closed;
    }

    protected override void SetConnected(bool aValue)
    {
      if (aValue) {
        try {
          fConnection.Open();
        } catch(OracleException ex) {
          // Oracle codes 1017 and 12154 map to resource messages, the latter including the data
          // source name; every other code is rethrown with Oracle's own message.
          switch(ex.Code) {
            case 1017:
              throw new ProviderException(Resources.InvalidUserNamePassword);
            case 12154:
              throw new ProviderException(String.Format(Resources.InvalidDataSource, fConnection.DataSource));
            default:
              throw new ProviderException(ex.Message);
          }
        }
      } else {
        fConnection.Close();
      }
    }

    protected override object GetValue(int aIndex, Type aType)
    {
      // Reads column aIndex of the row fReader is currently on and converts it to aType, so the
      // caller must have positioned the reader first; DBNull gives null.
      if (fReader.IsDBNull(aIndex)) {
        return null;
      } else {
        switch (Type.GetTypeCode(aType)) {
          case TypeCode.Byte:
            return Convert.ToByte(fReader.GetValue(aIndex));
          case TypeCode.Int16:
            return Convert.ToInt16(fReader.GetValue(aIndex));
          case TypeCode.Int32:
            return Convert.ToInt32(fReader.GetValue(aIndex));
          case TypeCode.Int64:
            return fReader.GetInt64(aIndex);
          case TypeCode.String:
            return fReader.GetString(aIndex);
          case TypeCode.Double:
            OracleNumber val = (fReader as OracleDataReader).GetOracleNumber(aIndex);
            // The number is cut to 27 places after the decimal point before being converted
            // through its decimal Value into a double.
            val = OracleNumber.Truncate(val, 27);
            return Convert.ToDouble(val.Value);
          case TypeCode.Boolean:
            return Convert.ToBoolean(fReader.GetValue(aIndex));
          case TypeCode.DateTime:
            return fReader.GetDateTime(aIndex);
          default: {
              // Any BinaryData subclass is returned as a raw byte array holding the whole LOB, not
              // as a BinaryData instance.
              if (aType.IsSubclassOf(typeof(BinaryData))) {
                OracleLob obj = (fReader as OracleDataReader).GetOracleLob(aIndex);
                byte[] bytes = new byte[obj.Length];
                obj.Read(bytes, 0, (int)obj.Length);
                return bytes;
              } else if(aType.Equals(typeof(TimeSpan))) {
                return TimeSpan.FromSeconds(fReader.GetInt64(aIndex));
              }
            }
            // Types not matched above fall through and yield null.
            break;
        }
      }
      return null;
    }

    public override long GetNextID(DMObject aObject)
    {
      // The next ID comes from a database function called with the object's full table name; the
      // scalar result is converted to long.
      fCommand.CommandText = String.Format(@"select vallevan#sys.GetNextSequenceValue('{0}') as NextID from dual", aObject.Descriptor.FullTableName);
      return Convert.ToInt64(fCommand.ExecuteScalar());
    }

    /// <summary>
    /// Works in two phases: an insert or update of the plain columns, then, if the descriptor has
    /// binary attributes, a parameterised update that fills their LOB columns.
    /// </summary>
    protected override void InternalSaveData(DMObject aObject)
    {
      string s = String.Empty;
      object obj = null;

      // New rows always start with the ID column and the object's current ID.
      if (aObject.Status == eObjectStatus.New) {
        string fields = "ID";
        string values = aObject.ID.ToString();
        foreach (Attribute attr in aObject.Descriptor.Attributes) {
          if (attr.Column != String.Empty) {
            fields += ", " + attr.Column;
            values += ", " + ValueToStr(attr.ValueType, aObject.GetSourceValue(attr.Index, true));
          }
        }
        // A Multi relationship adds the owner's ID only when it is this object's own list
        // relationship and has Entity_1 set; any other kind stores the linked object's ID, where
        // -1 means no link and becomes Null.
        foreach (RelationShip rs in aObject.Descriptor.inRS) {
          if (rs.Column != String.Empty) {
            if (rs.RoleType == eRoleType.Multi) {
              if ((rs == aObject.List.Descriptor) && (rs.Entity_1 != null)) {
                fields += ", " + rs.Column;
                values += ", " + aObject.Owner.ID.ToString();
              }
            } else {
              fields += ", " + rs.Column;
              obj = aObject.GetLink(rs).ObjectID;
              if ((long)obj == -1L) obj = null;

              values += ", " + ValueToStr(typeof(long), obj);
            }
          }
        }
        // Condition is parsed as key=value pairs that are added verbatim, e.g. "KIND=2;STATE=1"
        // adds columns KIND and STATE with values 2 and 1.
        if (aObject.Descriptor.Condition != String.Empty) {
          DbConnectionStringBuilder sb = new DbConnectionStringBuilder();
          sb.ConnectionString = aObject.Descriptor.Condition;
          foreach(string key in sb.Keys) {
            fields += ", " + key;
            values += ", " + sb[key];
          }
        }

        s = String.Format("Insert into {0} ({1}) values({2})", aObject.Descriptor.FullTableName, fields, values);
      } else {
        // The update path emits the same columns as assignments; a comma is added only once s
        // already holds text.
        foreach (Attribute attr in aObject.Descriptor.Attributes) {
          if (attr.Column != String.Empty) {
            if (s != String.Empty) s += ", ";
            s += String.Format("{0} = {1}", attr.Column, ValueToStr(attr.ValueType, aObject.GetSourceValue(attr.Index, true)));
          }
        }
        foreach (RelationShip rs in aObject.Descriptor.inRS) {
          if (rs.Column != String.Empty) {
            if (rs.RoleType == eRoleType.Multi) {
              if ((rs == aObject.List.Descriptor) && (rs.Entity_1 != null)) {
                if (s != String.Empty) s += ", ";
                s += String.Format("{0} = {1}", rs.Column, aObject.Owner.ID.ToString());
              }
            } else {
              if (s != String.Empty) s += ", ";
              obj = aObject.GetLink(rs).ObjectID;
              if ((long)obj == -1L) obj = null;
              s += String.Format("{0} = {1}", rs.Column, ValueToStr(typeof(long), obj));
            }
          }
        }
        s = String.Format("Update {0} set {1} where ID = {2} ", aObject.Descriptor.FullTableName, s, aObject.ID.ToString());
      }
      fCommand.CommandText = s;
      fCommand.ExecuteNonQuery();

      {
        // Second phase: gather the binary columns; if none were added, fields is still "ID" and
        // the method returns.
        string fields = "ID";
        foreach (Attribute attr in aObject.Descriptor.Attributes) {
          if (attr.IsBinaryData) {
            fields += ", " + attr.Column;
          }
        }
        if (fields == "ID") return;
        fCommand.CommandText = String.Format("select {0} from {1} where ID = {2}", fields, aObject.Descriptor.FullTableName, aObject.ID);
        // This select is only used to learn each binary column's database type name from the
        // reader.
        fReader = fCommand.ExecuteReader();
        try {
          fields = String.Empty;

          byte[] bytes;
          OracleType format;
          foreach (Attribute attr in aObject.Descriptor.Attributes) {

            if (attr.IsBinaryData) {
              if (fields != String.Empty) fields += ", ";
              fields += String.Format("{0} = :{0}", attr.Column);
              bytes = (aObject.GetValue(((CustomDescription)attr).Code) as BinaryData).GetArray();
              // A BLOB column gets the raw bytes; any other type is treated as CLOB and the bytes
              // are decoded as UTF-16 characters.
              format = fReader.GetDataTypeName(fReader.GetOrdinal(attr.Column)) == "BLOB" ? OracleType.Blob : OracleType.Clob;

              if(format == OracleType.Clob) {
                var enc = new UnicodeEncoding();
                (fCommand as OracleCommand).Parameters.Add(attr.Column, format).Value = enc.GetChars(bytes);
              } else {
                (fCommand as OracleCommand).Parameters.Add(attr.Column, format, bytes.Length).Value = bytes;
              }
            }
          }
          // Each parameter is named after its column, so the SET list reads COL = :COL.
          s = String.Format("update {0} set {1} where ID = {2}", aObject.Descriptor.FullTableName, fields, aObject.ID);
          fCommand.CommandText = s;
          fCommand.ExecuteNonQuery();
        }
        finally {
          // Parameters are cleared because fCommand is shared, and later commands must not carry
          // these bindings.
          fCommand.Parameters.Clear();
          fReader.Close();
        }
      }
    }

    protected override void InternalDeleteData(DMObject aObject)
    {
      try {
        fCommand.CommandText = String.Format(@"Delete from {0} where ID = {1}", aObject.Descriptor.FullTableName, aObject.ID);
        fCommand.ExecuteNonQuery();
      } catch (OracleException ex) {
        if (ex.Code == 2292) {
          string text = ex.Message;
          // The constraint name is the text between "FK_" and the first ')', e.g.
          // "(SCHEMA.FK_ORDER_ITEM)" gives "ORDER_ITEM".
          text = text.Substring(text.IndexOf("FK_") + 3, text.IndexOf(')') - text.IndexOf("FK_") - 3);
          throw new ChildsRecordsFoundExcepton(ex.Message, text) ;
        }
        throw new ProviderException(ex.Message);
      }
    }

    public override Type ConnectionOptions()
    {
      return typeof(frmConnection);
    }

    protected override bool GetInfo(string aCode, Stream aData)
    {
      // Looks up Value_Binary for the code in the prefixed DB_Info table; a failing query is
      // reported as missing database info.
      fCommand.CommandText = String.Format("select Value_Binary from {0}DB_Info Where Code = :Code", Owner.DataModel.Prefix);
      (fCommand as OracleCommand).Parameters.Add("Code", OracleType.VarChar).Value = aCode;
      try {
        fReader = fCommand.ExecuteReader();
      }
      catch (OracleException) {
        throw new ProviderException(ProviderException.ThereIsNotDataBaseInfo);
      }
      finally {
        fCommand.Parameters.Clear();
      }
      // When a row exists, its whole LOB is copied into aData and true is returned; otherwise
      // aData is left untouched and the result is false.
      if (fReader.Read()) {
        OracleLob obj = (fReader as OracleDataReader).GetOracleLob(0);
        byte[] bytes = new byte[obj.Length];
        obj.Read(bytes, 0, bytes.Length);
        aData.Write(bytes, 0, bytes.Length);
        return true;
      }
      return false;
    }

    protected override void SetInfo(string aCode, Stream aData)
    {
      // The old row is deleted before the insert, so each code keeps a single row.
      fCommand.CommandText = String.Format("Delete from {0}DB_Info where Code = :Code", Owner.DataModel.Prefix);
      (fCommand as OracleCommand).Parameters.Add("Code", OracleType.VarChar).Value = aCode;
      try {
        fCommand.ExecuteNonQuery();
      } catch (DbException) {
        throw new ProviderException(ProviderException.ThereIsNotDataBaseInfo);
      } finally {
        fCommand.Parameters.Clear();
      }
      fCommand.CommandText = String.Format("Insert into {0}DB_Info (Code, Value_Binary) Values(:Code, :BValue)", Owner.DataModel.Prefix);
      (fCommand as OracleCommand).Parameters.Add("Code", OracleType.VarChar).Value = aCode;
      // aData.Length bytes are read from the stream's current position, so the caller should
      // rewind the stream before calling.
      byte[] bytes = new byte[aData.Length];
      aData.Read(bytes, 0, bytes.Length);
      (fCommand as OracleCommand).Parameters.Add("BValue", OracleType.Blob, bytes.Length).Value = bytes;
      try {
        fCommand.ExecuteNonQuery();
      } finally {
        fCommand.Parameters.Clear();
      }
    }
  }
}
