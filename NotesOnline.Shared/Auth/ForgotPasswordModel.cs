namespace NotesOnline.Shared.Auth
{
    public class ForgotPasswordModel
    {
        public string Email { get; set; }
    }
}
