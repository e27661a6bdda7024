namespace Velveren.Core;

/// <summary>One account row of an M365 run: a mailbox, a drive or a Teams scope.</summary>
public sealed class MailboxProgress
{
    /// <summary>Pending until its turn comes.</summary>
    public enum MailboxState { Pending, Running, Finished, Skipped, Failed }

    public string Upn { get; set; } = "";
    public int Total { get; set; }
    public int Done { get; set; }
    public MailboxState State { get; set; }

    public string StateLabel => State switch
    {
        MailboxState.Running => "läuft",
        MailboxState.Finished => "fertig",
        MailboxState.Skipped => "übersprungen",
        MailboxState.Failed => "Fehler",
        _ => "wartet",
    };
}
