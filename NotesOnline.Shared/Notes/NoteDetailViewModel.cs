namespace NotesOnline.Shared.Notes
{
    public class NoteDetailViewModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ReadKey { get; set; }
        public string EditKey { get; set; }
        public string UserShareName { get; set; }
    }
}
