using System;
using System.Collections.Generic;

namespace Cross_platform.Server.Auth;

/// <summary>
/// Represents a player account. Stored as a JSON file on disk, keyed by accountId.
/// </summary>
public class AccountModel
{
    /// <summary>
    /// A guid, used as the account's file name.
    /// </summary>
    public string AccountId { get; set; }
    public string Username { get; set; }
    public string PasswordHash { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// Null until the first login is noted.
    /// </summary>
    public DateTime? LastLogin { get; set; }
    public int CharacterSlots { get; set; }
    public List<string> CharacterIds { get; set; }

    /// <summary>Where to reach this person.</summary>
    public string Email { get; set; }
    /// <summary>Whether <see cref="Email"/> has been confirmed.</summary>
    public bool EmailVerified { get; set; }
    /// <summary><see cref="AccountFlags"/> bitmask.</summary>
    public int Flags { get; set; }
    /// <summary>
    /// Tests bit 0 of Flags.
    /// </summary>
    public bool IsAdmin => (Flags & AccountFlags.Admin) != 0;

    public AccountModel()
    {
        // System.Text.Json runs this constructor and then sets the properties present in the file.
        // These defaults therefore hold only for fields the JSON lacks; an older file without
        // CharacterSlots gets 5.
        AccountId = Guid.NewGuid().ToString();
        Username = "";
        PasswordHash = "";
        Created = DateTime.UtcNow;
        CharacterSlots = DefaultCharacterSlots;
        CharacterIds = new List<string>();
    }

    public const int DefaultCharacterSlots = 5;
}
