// Stand-in for the host framework that loads OracleDS as a plug-in: only what OracleDS and its example use.
using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using Kernel.Description;

namespace Kernel.Data {

  public class BinaryData
  {
    public byte[] Data { get; set; } = new byte[0];
    public byte[] GetArray() => Data;
  }

  public class Picture : BinaryData { }
  public class RTFText : BinaryData { }
}

namespace Kernel.Description {

  public enum eRoleType { Single, Multi }

  public class CustomDescription { public string Code { get; set; } }

  public class Attribute : CustomDescription
  {
    public Attribute(string aColumn, Type aValueType) { Code = Column = aColumn; ValueType = aValueType; }
    public string Column { get; }
    public Type ValueType { get; }
    public int Index { get; set; }
    public bool IsBinaryData => ValueType.IsSubclassOf(typeof(Data.BinaryData));
  }

  public class RelationShip
  {
    public string Column { get; set; }
    public eRoleType RoleType { get; set; }
    public Entity Entity_1 { get; set; }
  }

  public class Entity
  {
    public Entity(string aFullTableName, string aCondition, params Attribute[] aAttributes)
    {
      FullTableName = aFullTableName;
      Condition = aCondition;
      Attributes = aAttributes;
      for (int i = 0; i < aAttributes.Length; i++) aAttributes[i].Index = i;
    }

    public string FullTableName { get; }
    public string Condition { get; }
    public Attribute[] Attributes { get; }
    public List<RelationShip> inRS { get; } = new List<RelationShip>();
  }
}

namespace Kernel {

  public interface IDBImpExp { }
  public enum eObjectStatus { New, Saved }

  public class ProviderException : Exception
  {
    public const string ThereIsNotDataBaseInfo = "There is no data base info";
    public ProviderException(string aMessage) : base(aMessage) { }
  }

  public class ChildsRecordsFoundExcepton : ProviderException
  {
    public ChildsRecordsFoundExcepton(string aMessage, string aConstraint) : base(aMessage) { Constraint = aConstraint; }
    public string Constraint { get; }
  }

  public class DataModel { public string Prefix { get; set; } = ""; }
  public class DataManager { public DataModel DataModel { get; } = new DataModel(); }
  public class Link { public long ObjectID { get; set; } = -1; }

  public class DMList
  {
    public RelationShip Descriptor { get; set; }
    public DMObject Owner { get; set; }
  }

  public class DMObject
  {
    private object[] fValues;
    private Dictionary<RelationShip, Link> fLinks = new Dictionary<RelationShip, Link>();

    public DMObject(Entity aDescriptor, DMList aList = null)
    {
      Descriptor = aDescriptor;
      List = aList ?? new DMList();
      fValues = aDescriptor.Attributes.Select(a => a.IsBinaryData ? Activator.CreateInstance(a.ValueType) : null).ToArray();
    }

    public long ID { get; set; }
    public eObjectStatus Status { get; set; }
    public Entity Descriptor { get; }
    public DMList List { get; }
    public DMObject Owner => List.Owner;
    public object GetSourceValue(int aIndex, bool aSource) => fValues[aIndex];
    public void SetValue(int aIndex, object aValue) => fValues[aIndex] = aValue;
    public object GetValue(string aCode) => fValues[Descriptor.Attributes.First(a => a.Code == aCode).Index];
    public Link GetLink(RelationShip aRelationShip) => fLinks.TryGetValue(aRelationShip, out Link link) ? link : fLinks[aRelationShip] = new Link();
  }

  public abstract class CustomProvider
  {
    protected OracleConnection fConnection;
    protected OracleCommand fCommand;
    protected OracleDataReader fReader;

    protected CustomProvider(DataManager aOwner) { Owner = aOwner; }

    public DataManager Owner { get; }
    public string ConnectionString { get => GetConnectionString(); set => SetConnectionString(value); }
    public bool Connected { get => GetConnected(); set => SetConnected(value); }

    protected virtual string GetConnectionString() => "";
    protected abstract void SetConnectionString(string aValue);
    protected abstract bool GetConnected();
    protected abstract void SetConnected(bool aValue);
    protected abstract object GetValue(int aIndex, Type aType);
    public abstract long GetNextID(DMObject aObject);
    protected abstract void InternalSaveData(DMObject aObject);
    protected abstract void InternalDeleteData(DMObject aObject);
    public abstract Type ConnectionOptions();
    protected abstract bool GetInfo(string aCode, Stream aData);
    protected abstract void SetInfo(string aCode, Stream aData);

    public void SaveData(DMObject aObject) { InternalSaveData(aObject); aObject.Status = eObjectStatus.Saved; }
    public void DeleteData(DMObject aObject) => InternalDeleteData(aObject);
    public bool ReadInfo(string aCode, Stream aData) => GetInfo(aCode, aData);
    public void WriteInfo(string aCode, Stream aData) => SetInfo(aCode, aData);

    public bool LoadData(DMObject aObject)
    {
      var attributes = aObject.Descriptor.Attributes;
      fCommand.CommandText = String.Format("select {0} from {1} where ID = :ID", String.Join(", ", attributes.Select(a => a.Column)), aObject.Descriptor.FullTableName);
      fCommand.Parameters.AddWithValue("ID", aObject.ID);
      fReader = fCommand.ExecuteReader();
      fCommand.Parameters.Clear();
      if (!fReader.Read()) return false;
      foreach (var attr in attributes) {
        object value = GetValue(attr.Index, attr.ValueType);
        if (attr.IsBinaryData) {
          ((Data.BinaryData)aObject.GetSourceValue(attr.Index, true)).Data = (byte[])value;
        } else {
          aObject.SetValue(attr.Index, value);
        }
      }
      fReader.Close();
      return true;
    }
  }
}
