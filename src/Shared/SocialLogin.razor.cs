using Microsoft.AspNetCore.Components;

namespace NotesOnline.Client.Shared
{
    public partial class SocialLogin
    {
        [Inject] private NavigationManager navigationManager { get; set; }

        [Parameter] public bool Show { get; set; }

        private void SignInWithGoogle()
        {
            navigationManager.NavigateTo("auth/user/signin/google", forceLoad: true);
        }
    }
}
