namespace NotesOnline.Shared.Notes
{
    public class MoveNotesViewModel
    {
        public string DeviceId { get; set; }
        public string UserId { get; set; }
    }
}
