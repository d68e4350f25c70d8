// Stand-in for the Sage Office Line application engine (a host program): a session opens the
// database named DBName, which is the connection string of that name in the running program's
// config file, and its Mandanten; credentials and tokens are only carried.
using System;
using System.Configuration;
using Sagede.Core.Tools;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Shared;

namespace Sagede.OfficeLine.Engine
{
  public static class ApplicationEngine
  {
    public static Session CreateSession(string _DBName, ApplicationToken _Token, object _Options, NamePasswordCredential _Credential)
    {
      ConnectionStringSettings database = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).ConnectionStrings.ConnectionStrings[_DBName];
      if (database == null) throw new ArgumentException($"No connection string named '{_DBName}'");
      return new Session(_DBName, database.ConnectionString, _Credential);
    }
  }

  public class Session
  {
    private readonly string connectionString;
    public string DatasetName { get; }
    public NamePasswordCredential Credential { get; }

    public Session(string _DatasetName, string _ConnectionString, NamePasswordCredential _Credential)
    {
      DatasetName = _DatasetName;
      connectionString = _ConnectionString;
      Credential = _Credential;
    }

    public Mandant CreateMandant(short _Id) => new Mandant(_Id, this, new Device(connectionString));
  }

  public class Mandant
  {
    public short Id { get; }
    public Device MainDevice { get; }
    public NamePasswordCredential Credential { get; }
    public string DatasetName { get; }
    public int CountryId { get; set; }

    public Mandant(short _Id, Session _Session, Device _MainDevice)
    {
      Id = _Id;
      MainDevice = _MainDevice;
      Credential = _Session.Credential;
      DatasetName = _Session.DatasetName;
    }
  }
}

namespace Sagede.OfficeLine.Shared
{
  public enum ApplicationToken { Abf, AddOn }

  public class MailMessage : System.Net.Mail.MailMessage
  {
    /// <summary>
    /// Null is stored as "", as the framework's MailMessage does on .NET Framework: Mono's SmtpClient refuses a null body beside attachments.
    /// </summary>
    public new string Body { get => base.Body; set => base.Body = value ?? ""; }
  }
}

namespace Sagede.OfficeLine.Shared.ServerConfiguration
{
  public class ServerEndpoint
  {
    public Uri Address { get; set; }
  }

  /// <summary>
  /// No application server runs here: the endpoint names this machine and is only handed on.
  /// </summary>
  public static class ServerConfigurationProxy
  {
    public static ServerEndpoint GetSDataHttpsEndpoint(bool _UseIntegratedSecurity) => new ServerEndpoint { Address = new Uri("https://localhost/sdata") };
  }
}

namespace Sagede.Core.Tools
{
  public class NamePasswordCredential
  {
    public string Name { get; }
    public string Password { get; }
    public bool UseIntegratedSecurity { get; set; }

    public NamePasswordCredential(string _Name, string _Password)
    {
      Name = _Name;
      Password = _Password;
    }
  }
}
