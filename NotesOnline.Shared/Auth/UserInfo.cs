namespace NotesOnline.Shared.Auth
{
    public class UserInfo
    {
        public bool IsAuthenticated { get; set; }
        public string Id { get; set; }
        public string Email { get; set; }
        public bool IsAnonymousUser { get; set; }
    }
}
