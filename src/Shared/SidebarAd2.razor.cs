namespace NotesOnline.Client.Shared
{
    public partial class SidebarAd2
    {
    }
}
