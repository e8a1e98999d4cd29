/*
 * xUnit tests that run OracleProvider against a live database reached as data source xe with
 * scott's account. xUnit builds a new instance for each test, so the field initializer gives every
 * test its own open connection. Each test that creates rows deletes them before it ends. Values
 * flattens an object's attribute values, replacing binary wrappers with their byte arrays, so
 * saved and reloaded objects are compared by content.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Kernel;
using Kernel.Data;
using Kernel.Description;
using OracleDS;
using Xunit;
using static Example.Program;
using Attribute = Kernel.Description.Attribute;

public class OracleProviderTests
{
  /// <summary>
  /// The password is left empty so that each test can append the right one or a wrong one.
  /// </summary>
  const string Xe = "Data Source=xe;User Id=scott;Password=";
  OracleProvider fProvider = Connect(Xe + "tiger");

  static OracleProvider Connect(string aConnectionString) =>
    new OracleProvider(new DataManager()) { ConnectionString = aConnectionString, Connected = true };

  static object[] Values(DMObject aObject) =>
    aObject.Descriptor.Attributes.Select(a => aObject.GetSourceValue(a.Index, true)).Select(v => (v as BinaryData)?.GetArray() ?? v).ToArray();

  object[] Load(Entity aEntity, long aID)
  {
    var loaded = new DMObject(aEntity) { ID = aID };
    fProvider.LoadData(loaded);
    return Values(loaded);
  }

  [Fact]
  public void Connects()
  {
    fProvider.Connected = false;
    Assert.False(fProvider.Connected);
    // A wrong password and an unknown data source must both surface as ProviderException, each
    // with its own fixed message.
    Assert.Equal("Invalid user name or password.", Assert.Throws<ProviderException>(() => Connect(Xe + "lion")).Message);
    Assert.Equal("Data source \"nowhere\" is not found.", Assert.Throws<ProviderException>(() => Connect("Data Source=nowhere;User Id=scott;Password=tiger")).Message);
  }

  [Fact]
  public void InsertsAndUpdates()
  {
    var customer = NewCustomer(fProvider, "O'Brien");
    // IDs must come out consecutively: if customer got 41, the next call must give 42.
    Assert.Equal(customer.ID + 1, fProvider.GetNextID(customer));
    fProvider.SaveData(customer);
    Assert.Equal(Values(customer), Load(Customer, customer.ID));
    // The second save must update the existing row. Setting Talk to null and Balance to -0.25
    // checks that null and negative values round-trip.
    customer.SetValue(5, null);
    customer.SetValue(2, -0.25);
    fProvider.SaveData(customer);
    Assert.Equal(Values(customer), Load(Customer, customer.ID));
    fProvider.DeleteData(customer);
  }

  [Fact]
  public void SavesChildAndKeepsItsParent()
  {
    var parent = NewCustomer(fProvider, "Parent");
    fProvider.SaveData(parent);
    var child = NewCustomer(fProvider, "Child", new DMList { Descriptor = Children, Owner = parent });
    child.GetLink(Referrer).ObjectID = parent.ID;
    fProvider.SaveData(child);
    var columns = new Entity("customer", "", new Attribute("Kind", typeof(int)), new Attribute("Referrer_ID", typeof(long)), new Attribute("Parent_ID", typeof(long)));
    // The expected Kind is 1, the value named in Customer's condition. Both link columns must hold
    // the parent's ID: Referrer_ID from the explicit link, and Parent_ID from the owning list.
    Assert.Equal(new object[] { 1, parent.ID, parent.ID }, Load(columns, child.ID));
    // Deleting a parent that a child still references must fail with the constraint name. Deleting
    // the child first lets the parent go.
    Assert.Equal("CUSTOMER_PARENT", Assert.Throws<ChildsRecordsFoundExcepton>(() => fProvider.DeleteData(parent)).Constraint);
    fProvider.DeleteData(child);
    fProvider.DeleteData(parent);
  }

  [Fact]
  public void WritesAndReadsInfo()
  {
    var data = new MemoryStream();
    fProvider.WriteInfo("Version", new MemoryStream(new byte[] { 1, 2 }));
    Assert.True(fProvider.ReadInfo("Version", data));
    Assert.Equal(new byte[] { 1, 2 }, data.ToArray());
    // An unknown code returns false rather than throwing.
    Assert.False(fProvider.ReadInfo("Unknown", data));
    // With this prefix, both reading and writing must throw ThereIsNotDataBaseInfo.
    fProvider.Owner.DataModel.Prefix = "None_";
    foreach (Action action in new Action[] { () => fProvider.ReadInfo("Version", data), () => fProvider.WriteInfo("Version", data) }) {
      Assert.Equal(ProviderException.ThereIsNotDataBaseInfo, Assert.Throws<ProviderException>(action).Message);
    }
  }

  [Fact]
  public void DialogSetsConnectionString()
  {
    var provider = new OracleProvider(new DataManager()) { ConnectionString = Xe };
    var frmConnection = (Form)Activator.CreateInstance(provider.ConnectionOptions(), provider);
    frmConnection.Show();
    // Only the password box uses the password character. The other boxes keep the values parsed
    // from Xe, so clicking the accept button must rebuild Xe followed by tiger.
    frmConnection.Controls.OfType<TextBox>().Single(edt => edt.UseSystemPasswordChar).Text = "tiger";
    ((Button)frmConnection.AcceptButton).PerformClick();
    Assert.Equal(Xe + "tiger", provider.ConnectionString);
  }
}
