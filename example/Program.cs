/*
 * Defines a customer entity with one attribute of each value type the provider handles, plus two
 * links from customers to customers. It then takes a single customer through the Oracle provider:
 * connect, save, reload by ID into a fresh object, print each attribute, and delete. The
 * connection string comes from the first command-line argument, or else from the provider's
 * options dialog, and cancelling that dialog ends the program before it connects. The tests import
 * Customer, Referrer, Children and NewCustomer, so any change to them also changes what the tests
 * expect.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Kernel;
using Kernel.Data;
using Kernel.Description;
using OracleDS;
using Attribute = Kernel.Description.Attribute;

namespace Example {

  // Does the host's part.
  public static class Program
  {
    public static Entity Customer = new Entity("customer", "Kind=1",
      new Attribute("Name", typeof(string)), new Attribute("Visits", typeof(int)), new Attribute("Balance", typeof(double)),
      new Attribute("Active", typeof(bool)), new Attribute("Born", typeof(DateTime)), new Attribute("Talk", typeof(TimeSpan)),
      new Attribute("Photo", typeof(Picture)), new Attribute("Notes", typeof(RTFText)));
    /// <summary>
    /// Referrer is a single link stored in Referrer_ID. Children, declared next, is a Multi role
    /// stored in Parent_ID. Both point back to Customer itself.
    /// </summary>
    public static RelationShip Referrer = new RelationShip { Column = "Referrer_ID", Entity_1 = Customer };
    public static RelationShip Children = new RelationShip { Column = "Parent_ID", RoleType = eRoleType.Multi, Entity_1 = Customer };

    /// <summary>
    /// Static field initializers run first, in textual order, so Referrer and Children already
    /// exist when they are registered here.
    /// </summary>
    static Program()
    {
      Customer.inRS.AddRange(new[] { Referrer, Children });
    }

    /// <summary>
    /// The ID is taken from the provider before any value is set. The eight values are then written
    /// by position, so their order must follow the attribute order of Customer: index 2 is Balance
    /// and index 5 is Talk.
    /// </summary>
    public static DMObject NewCustomer(OracleProvider aProvider, string aName, DMList aList = null)
    {
      var customer = new DMObject(Customer, aList);
      customer.ID = aProvider.GetNextID(customer);
      // The RTF text is stored as UTF-16 bytes, and the picture is stored as three raw bytes.
      object[] values = { aName, 3, 1234.5678, true, new DateTime(2026, 12, 13, 14, 15, 16), TimeSpan.FromMinutes(90),
        new Picture { Data = new byte[] { 1, 2, 3 } }, new RTFText { Data = Encoding.Unicode.GetBytes(@"{\rtf1 Hello}") } };
      for (int i = 0; i < values.Length; i++) customer.SetValue(i, values[i]);
      return customer;
    }

    [STAThread]
    public static void Main(string[] aArgs)
    {
      var provider = new OracleProvider(new DataManager());
      if (aArgs.Length > 0) {
        provider.ConnectionString = aArgs[0];
      } else if (((Form)Activator.CreateInstance(provider.ConnectionOptions(), provider)).ShowDialog() != DialogResult.OK) {
        return;
      }
      try {
        provider.Connected = true;
        var customer = NewCustomer(provider, "O'Brien");
        provider.SaveData(customer);
        // The object is new apart from its ID, so every printed value comes from the database and
        // none from the saved object.
        var loaded = new DMObject(Customer) { ID = customer.ID };
        provider.LoadData(loaded);
        foreach (var attr in Customer.Attributes) {
          Console.WriteLine("{0} = {1}", attr.Code, loaded.GetSourceValue(attr.Index, true));
        }
        provider.DeleteData(customer);
        provider.Connected = false;
      } catch (ProviderException ex) {
        Console.WriteLine(ex.Message);
      }
    }
  }
}
