// Stand-in for the mail service, which is not rebuilt: instead of sending the password reset code, it writes
// the address and the code to the server's log on the console.
namespace NotesOnline.Server;

public class ConsoleMailSender
{
    private readonly ILogger<ConsoleMailSender> logger;

    public ConsoleMailSender(ILogger<ConsoleMailSender> logger)
    {
        this.logger = logger;
    }

    public void SendResetCode(string email, string code)
    {
        logger.LogInformation("Mail to {Email}: verification code {Code}", email, code);
    }
}
