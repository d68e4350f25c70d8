/*
 * Plain data holder for one e-mail's addresses, subject, plain and HTML bodies and a document
 * name; it has no behaviour or validation.
 */
namespace zenlera.ASyncWorker.Shared
{
  public class EMailInfo
  {
    public string Sender { get; set; }
    public string From { get; set; }
    public string To { get; set; }
    public string CC { get; set; }
    public string Bcc { get; set; }
    public string ReplyTo { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string BodyHTML { get; set; }
    public string DocumentName { get; set; }
  }
}
