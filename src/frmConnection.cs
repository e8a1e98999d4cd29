/*
 * A connection dialog that the provider returns as its options form. It splits the provider's
 * current connection string into data source, user name and password boxes. On OK it writes a new
 * string built only from those three boxes back to the provider and closes with DialogResult.OK.
 * Cancel closes the dialog and leaves the provider unchanged.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;

namespace OracleDS {

  public class frmConnection : Form
  {
    private OracleProvider fProvider;
    private DbConnectionStringBuilder fBuilder = new DbConnectionStringBuilder();
    private TextBox edtDataSource, edtUserName, edtPassword;

    public frmConnection(OracleProvider aProvider)
    {
      fProvider = aProvider;
      // The string must be parsed before the AddField calls below, because each of them reads its
      // initial text from fBuilder.
      fBuilder.ConnectionString = aProvider.ConnectionString;
      Text = "Connection";
      ClientSize = new Size(280, 135);
      edtDataSource = AddField("Data source", "Data Source");
      edtUserName = AddField("User name", "User Id");
      edtPassword = AddField("Password", "Password");
      edtPassword.UseSystemPasswordChar = true;
      Button btnOK = new Button { Text = "OK", Left = 110, Top = 100 };
      Button btnCancel = new Button { Text = "Cancel", Left = 195, Top = 100, DialogResult = DialogResult.Cancel };
      btnOK.Click += btnOK_Click;
      Controls.Add(btnOK);
      Controls.Add(btnCancel);
      AcceptButton = btnOK;
      CancelButton = btnCancel;
    }

    private TextBox AddField(string aLabel, string aKey)
    {
      object value;
      fBuilder.TryGetValue(aKey, out value);
      // Each field adds two controls, so Controls.Count is 0, 2 and 4, and the rows land at 10, 40
      // and 70. The buttons sit below them at 100.
      int top = 10 + Controls.Count * 15;
      // A key that is missing from the old string leaves value null, which gives an empty box.
      TextBox edt = new TextBox { Left = 110, Top = top, Width = 160, Text = value as string };
      Controls.Add(new Label { Text = aLabel, Left = 10, Top = top + 3 });
      Controls.Add(edt);
      return edt;
    }

    private void btnOK_Click(object aSender, EventArgs aArgs)
    {
      // Keys other than these three are dropped from the new connection string.
      fProvider.ConnectionString = String.Format("Data Source={0};User Id={1};Password={2}",
        edtDataSource.Text, edtUserName.Text, edtPassword.Text);
      // Setting DialogResult closes the modal dialog and reports OK to ShowDialog.
      DialogResult = DialogResult.OK;
    }
  }
}
