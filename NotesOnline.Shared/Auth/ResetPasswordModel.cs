namespace NotesOnline.Shared.Auth
{
    public class ResetPasswordModel
    {
        public string Code { get; set; }
        public string Email { get; set; }
        public string NewPassword { get; set; }
    }
}
