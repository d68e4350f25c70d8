/*
 * Static settings for the tenant id and the SMTP connection, shared by every caller in the
 * process; SMTPPassword stays null until assigned.
 */
using System.Security;

namespace zenlera.ASyncWorker.Shared
{
  public class Settings
  {
    public static short MandantId { get; set; }
    public static string SMTPServer { get; set; }
    public static int SMTPPort { get; set; }
    public static string SMTPUser { get; set; }
    public static SecureString SMTPPassword { get; set; } = null;
    public static bool EnableSSL { get; set; }
  }
}
