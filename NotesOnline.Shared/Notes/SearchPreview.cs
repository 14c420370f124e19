namespace NotesOnline.Shared.Notes
{
    public class SearchPreview
    {
        public string PreviewBefore { get; set; }
        public string MatchingValue { get; set; }
        public string PreviewAfter { get; set; }
    }
}
