using System;

namespace NotesOnline.Shared.Notes
{
    public class NoteListViewModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string RawPreview { get; set; }
        public DateTime LastUpdated { get; set; }
        public SearchPreview TitleSearchPreview { get; set; }
        public SearchPreview ContentSearchPreview { get; set; }
    }
}
