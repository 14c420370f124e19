// Part of the stand-in for the notes server (not in this repository): the notes and accounts, kept in memory
// for as long as the process runs.
using System.Net.Mail;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using NotesOnline.Shared.Formatters;
using NotesOnline.Shared.Notes;

namespace NotesOnline.Server;

public class User
{
    public string Id { get; init; }
    public string Email { get; init; }
    public string PasswordHash { get; set; }
    public string ResetCode { get; set; }
}

public class Note
{
    public string Id { get; init; }
    public string ReadKey { get; init; }
    public string EditKey { get; init; }
    /// <summary>A user's Id, or the deviceId of a signed-out browser.</summary>
    public string Owner { get; set; }
    public string Title { get; set; }
    public string Content { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool Deleted { get; set; }
}

public class NotesStore
{
    private const int PreviewLength = 100;
    private const int SearchPreviewRadius = 40;

    private readonly object sync = new();
    private readonly Dictionary<string, User> usersByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Note> notes = new();
    private readonly PasswordHasher<User> passwordHasher = new();

    public static bool IsValidEmail(string email) =>
        MailAddress.TryCreate(email, out var address) && address.Address == email;

    public User Register(string email, string password)
    {
        lock (sync)
        {
            if (!IsValidEmail(email) || password == null || password.Length < 6 || usersByEmail.ContainsKey(email))
            {
                return null;
            }

            var user = new User { Id = Guid.NewGuid().ToString(), Email = email };
            user.PasswordHash = passwordHasher.HashPassword(user, password);
            usersByEmail[email] = user;
            return user;
        }
    }

    public User SignIn(string email, string password)
    {
        lock (sync)
        {
            if (email == null || password == null || !usersByEmail.TryGetValue(email, out var user))
            {
                return null;
            }

            return passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password) == PasswordVerificationResult.Failed ? null : user;
        }
    }

    public string NewResetCode(string email)
    {
        lock (sync)
        {
            if (email == null || !usersByEmail.TryGetValue(email, out var user))
            {
                return null;
            }

            user.ResetCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            return user.ResetCode;
        }
    }

    public bool ResetPassword(string email, string code, string newPassword)
    {
        lock (sync)
        {
            if (email == null || !usersByEmail.TryGetValue(email, out var user) || user.ResetCode == null
                || user.ResetCode != code || newPassword == null || newPassword.Length < 6)
            {
                return false;
            }

            user.PasswordHash = passwordHasher.HashPassword(user, newPassword);
            user.ResetCode = null;
            return true;
        }
    }

    public List<NoteListViewModel> List(string owner, string searchContent)
    {
        lock (sync)
        {
            var result = new List<NoteListViewModel>();
            foreach (var note in notes.Where(n => n.Owner == owner && !n.Deleted).OrderByDescending(n => n.LastUpdated))
            {
                var text = HtmlFormatter.RemoveHtmlTags(note.Content);
                var item = new NoteListViewModel
                {
                    Id = note.Id,
                    Title = note.Title,
                    RawPreview = text.Length > PreviewLength ? text[..PreviewLength] + "…" : text,
                    LastUpdated = note.LastUpdated
                };

                if (!string.IsNullOrEmpty(searchContent))
                {
                    item.TitleSearchPreview = SearchPreview(note.Title ?? "", searchContent, int.MaxValue);
                    item.ContentSearchPreview = SearchPreview(text, searchContent, SearchPreviewRadius);
                    if (item.TitleSearchPreview == null && item.ContentSearchPreview == null)
                    {
                        continue;
                    }
                }

                result.Add(item);
            }

            return result;
        }
    }

    private static SearchPreview SearchPreview(string text, string search, int radius)
    {
        int index = text.IndexOf(search, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        int matchEnd = index + search.Length;
        int start = Math.Max(0, index - Math.Min(radius, index));
        int end = matchEnd + Math.Min(radius, text.Length - matchEnd);
        return new SearchPreview
        {
            PreviewBefore = (start > 0 ? "…" : "") + text[start..index],
            MatchingValue = text[index..matchEnd],
            PreviewAfter = text[matchEnd..end] + (end < text.Length ? "…" : "")
        };
    }

    public NoteDetailViewModel Create(string owner, NoteDetailViewModel model)
    {
        var note = new Note
        {
            Id = Guid.NewGuid().ToString(),
            ReadKey = NewKey(),
            EditKey = NewKey(),
            Owner = owner,
            Title = model.Title,
            Content = model.Content,
            LastUpdated = DateTime.Now
        };
        lock (sync)
        {
            notes.Add(note);
        }

        return Detail(note);
    }

    private static NoteDetailViewModel Detail(Note note) =>
        new() { Id = note.Id, Title = note.Title, Content = note.Content, ReadKey = note.ReadKey, EditKey = note.EditKey };

    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The note by its owner's Id, or by either share key for anyone; null when there is none.</summary>
    public NoteDetailViewModel Get(string owner, string key)
    {
        lock (sync)
        {
            var note = notes.FirstOrDefault(n => !n.Deleted && (n.Id == key && n.Owner == owner || n.ReadKey == key || n.EditKey == key));
            if (note == null)
            {
                return null;
            }

            var detail = Detail(note);
            if (note.Id != key)
            {
                detail.UserShareName = usersByEmail.Values.FirstOrDefault(u => u.Id == note.Owner)?.Email;
            }

            if (note.ReadKey == key)
            {
                detail.EditKey = null;
            }

            return detail;
        }
    }

    /// <summary>Saves the title and content; the result is a status code: 200, 403 for a read key, 404.</summary>
    public int Update(string owner, string key, NoteDetailViewModel model)
    {
        lock (sync)
        {
            var note = notes.FirstOrDefault(n => !n.Deleted && (n.Id == key && n.Owner == owner || n.EditKey == key));
            if (note == null)
            {
                return notes.Any(n => !n.Deleted && n.ReadKey == key) ? StatusCodes.Status403Forbidden : StatusCodes.Status404NotFound;
            }

            note.Title = model.Title;
            note.Content = model.Content;
            note.LastUpdated = DateTime.Now;
            return StatusCodes.Status200OK;
        }
    }

    public bool IsEditKey(string key)
    {
        lock (sync)
        {
            return notes.Any(n => n.EditKey == key);
        }
    }

    public bool SetDeleted(string owner, string id, bool deleted)
    {
        lock (sync)
        {
            var note = notes.FirstOrDefault(n => n.Id == id && n.Owner == owner);
            if (note == null)
            {
                return false;
            }

            note.Deleted = deleted;
            return true;
        }
    }

    public void MoveNotes(string deviceId, string userId)
    {
        lock (sync)
        {
            foreach (var note in notes.Where(n => n.Owner == deviceId))
            {
                note.Owner = userId;
            }
        }
    }
}
