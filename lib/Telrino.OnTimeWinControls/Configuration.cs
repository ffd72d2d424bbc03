/*
 * Three setup dialogs built on DialogForm: the database connection, the database upgrade and the
 * product activation. Each Fill copies the caller's properties into controls when the dialog
 * loads, so Settings, SettingsPath, Database or ProductToActivate must be set before it is shown.
 * Each Save either calls Refuse, which keeps the dialog open, or writes its result and returns
 * true so the dialog closes. Connection and activation write the whole settings file to
 * SettingsPath only after their input passes a check.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;
using Npgsql;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;
using Telrino.OnTimeWinControls;

namespace Telrino.OnTimeConfiguration
{
  /// <summary>Edits the connection string; OK only when it connects, then saves the settings.</summary>
  public class DatabaseConnectionForm : DialogForm
  {
    internal TextBox _server, _database, _user, _password;
    internal NumericUpDown _port;

    public AppSettings Settings { get; set; }
    public string SettingsPath { get; set; }
    public bool AskToCreateUser { get; set; }
    public string WindowTitle { get { return Text; } set { Text = value; } }

    public DatabaseConnectionForm() : base("Database connection", 360)
    {
      _server = Row("Server", new TextBox());
      // The range 0 to 65535 covers every TCP port number.
      _port = Row("Port", new NumericUpDown { Maximum = 65535 });
      _database = Row("Database", new TextBox());
      _user = Row("User", new TextBox());
      _password = Row("Password", new TextBox { PasswordChar = '*' });
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override void Fill()
    {
      // The saved string is split into its parts so each box shows one part.
      NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(Settings.ConString);
      _server.Text = builder.Host;
      _port.Value = builder.Port;
      _database.Text = builder.Database;
      _user.Text = builder.Username;
      _password.Text = builder.Password;
    }

    internal override bool Save()
    {
      NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
      builder.Host = _server.Text;
      builder.Port = (int)_port.Value;
      builder.Database = _database.Text;
      builder.Username = _user.Text;
      builder.Password = _password.Text;
      OnTimeDatabase database = new OnTimeDatabase(builder.ConnectionString);
      // The new details are tried before anything is stored, so a failed try leaves the settings
      // file as it was.
      if (!database.CanConnect())
      {
        // The connection in use stays the saved one.
        new OnTimeDatabase(Settings.ConString);
        return Refuse("Cannot connect to the database with these details.");
      }
      Settings.ConString = builder.ConnectionString;
      // The whole settings object is written, registration and trial state included, not only the
      // connection string.
      Settings.Serialize(SettingsPath);
      if (AskToCreateUser)
      {
        // Runs after saving, against the database just tested, so any user created goes into that
        // database.
        OfferWindowsUser(database);
      }
      return true;
    }

    // A database with its tables but no user for this Windows account may get one.
    private void OfferWindowsUser(OnTimeDatabase database)
    {
      try
      {
        database.GetDatabaseVersion();
      }
      catch (UnknownDBVersionException)
      {
        // No version means the tables are not there yet, so no user is offered.
        return;
      }
      Users users = new Users();
      // The Windows account name is lowercased before the lookup; the question is asked only when
      // no user matches it.
      if (users.GetByWindowsId(WindowsIdentity.GetCurrent().Name.ToLower()) == null
        && Ask("No user has your Windows account. Add one, with every right?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        users.AddUser(users.NewWindowsUser(Environment.UserName, ""));
      }
    }
  }

  /// <summary>Tells the found and the needed database version; Upgrade returns Yes, Cancel No.</summary>
  public class UpgradeDbWizard : DialogForm
  {
    internal Label _info;

    public OnTimeDatabase Database { get; set; }

    public UpgradeDbWizard() : base("Upgrade database", 380)
    {
      _info = Row(null, new Label(), 64);
      // Ok reads this when the button is clicked, so Upgrade ends the dialog with Yes rather than
      // OK.
      _okResult = DialogResult.Yes;
      Buttons("Upgrade", "Cancel", DialogResult.No);
    }

    internal override void Fill()
    {
      string found = "none";
      try
      {
        // When no version can be read, the text keeps "none".
        found = Database.GetDatabaseVersion().ToString();
      }
      catch (UnknownDBVersionException)
      {
      }
      _info.Text = "Database version found: " + found + "\nVersion needed: " + OnTimeConstants.CurrentPowerTrackDBVersion
        + "\n\nUpgrade creates or updates the tables.";
    }

    internal override bool Save()
    {
      // There is no refusal path; an exception from the upgrade leaves Ok before DialogResult is
      // set, so the dialog stays open.
      Database.UpgradeDatabase();
      return true;
    }
  }

  /// <summary>Takes a company and key; OK only for a key valid for the product and not expired.</summary>
  public class ProductActivationForm : DialogForm
  {
    internal TextBox _company, _key;

    public AppSettings Settings { get; set; }
    public string SettingsPath { get; set; }
    public ValidProducts ProductToActivate { get; set; }

    public ProductActivationForm() : base("Product activation", 420)
    {
      _company = Row("Company", new TextBox());
      _key = Row("Product key", new TextBox());
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override void Fill()
    {
      _company.Text = Settings.RegistrationInfo.CompanyName;
      _key.Text = Settings.RegistrationInfo.ProductKey;
    }

    internal override bool Save()
    {
      // WinOnTime and WebOnTime each have their own key version; any other product uses the
      // PowerTrack one.
      int keyVersion = ProductToActivate == ValidProducts.WinOnTime ? OnTimeConstants.CurrentWinKeyVersion
        : ProductToActivate == ValidProducts.WebOnTime ? OnTimeConstants.CurrentWebKeyVersion : OnTimeConstants.CurrentPowerTrackKeyVersion;
      // A key must both match company, product and key version and not expire before the current
      // local time.
      if (!KeyValidator.IsProductRegistered(_key.Text, _company.Text, ProductToActivate, keyVersion)
        || KeyValidator.GetKeyExpiration(_key.Text) < DateTime.Now)
      {
        return Refuse("This key is not valid for this company and product, or it has expired.");
      }
      // Company and key are stored only after they pass, so a rejected key never reaches the
      // settings file.
      Settings.RegistrationInfo.CompanyName = _company.Text;
      Settings.RegistrationInfo.ProductKey = _key.Text;
      Settings.Serialize(SettingsPath);
      return true;
    }
  }
}
