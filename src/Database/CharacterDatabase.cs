/*
 * Keeps accounts and characters as indented JSON files under one data directory: one file per
 * account, and one folder per account holding its character files. The constructor creates the
 * folders and fills a case-insensitive username-to-id index from the account files. Name lookups
 * go through that index, and id lookups go straight to disk. An account file lists its character
 * ids, and character listing, creation and the leaderboard all walk that list. Reads return null
 * for a missing or unreadable file, and the leaderboard is rebuilt from disk at most once a minute
 * under its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Cross_platform.Server.Auth;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server.Database;

/// <summary>
/// Handles reading and writing character data to the filesystem.
/// 
/// Directory structure:
/// data/
///   accounts/
///     {accountId}.json
///   characters/
///     {accountId}/
///       {characterId}.json
/// </summary>
public class CharacterDatabase : ICharacterStore
{
    private readonly string _dataDir;
    private readonly string _accountsDir;
    private readonly string _charactersDir;

    /// <summary>Keeping the username index in memory is tiny: one string and an id per
    /// account. Reading every account file on each login is not.</summary>
    private readonly Dictionary<string, string> _usernameIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unsorted entries for every readable character, shared by all board kinds and sorted per
    /// call; null until the first Leaderboard call.
    /// </summary>
    private List<LeaderboardEntry> _board;
    /// <summary>
    /// UTC time of the last rebuild, compared against a one-minute age.
    /// </summary>
    private DateTime _boardAt;
    /// <summary>
    /// Guards both _board and _boardAt.
    /// </summary>
    private readonly object _boardGate = new();

    public CharacterDatabase(string dataDirectory)
    {
        _dataDir = dataDirectory;
        _accountsDir = Path.Combine(dataDirectory, "accounts");
        _charactersDir = Path.Combine(dataDirectory, "characters");

        // CreateDirectory does nothing if the folder exists, so restarting on an existing data
        // directory is fine.
        Directory.CreateDirectory(_accountsDir);
        Directory.CreateDirectory(_charactersDir);

        // Built once here; after this only CreateAccount adds to the index.
        BuildUsernameIndex();
    }

    /// <summary>
    /// If two files hold the same username in any casing, whichever GetFiles returns last wins the
    /// index entry.
    /// </summary>
    private void BuildUsernameIndex()
    {
        foreach (string path in Directory.GetFiles(_accountsDir, "*.json"))
        {
            // ReadJson already turns read errors into null; this catch also skips an account whose
            // Username is null, which would make the dictionary indexer throw.
            try
            {
                AccountModel account = ReadJson<AccountModel>(path);
                if (account != null)
                {
                    _usernameIndex[account.Username] = account.AccountId;
                }
            }
            catch
            {
                // skip corrupt files
            }
        }

        Console.WriteLine($"[DB] Loaded {_usernameIndex.Count} accounts from disk.");
    }

    // ==================== ACCOUNT OPERATIONS ====================

    public AccountModel GetAccount(string username)
    {
        // Case-insensitive, so "Alice" finds the account stored as "alice".
        if (!_usernameIndex.TryGetValue(username, out string accountId))
        {
            return null;
        }

        return ReadJson<AccountModel>(AccountPath(accountId));
    }

    public AccountModel GetAccountById(string accountId)
    {
        // accountId comes straight off the wire, and it's used to build
        // a path on disk. Reject anything that isn't a valid file name:
        // no separators, no surprises.
        if (accountId.Length == 0 || accountId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        return ReadJson<AccountModel>(AccountPath(accountId));
    }

    /// <summary>
    /// Account creation; account is always assigned, and on a taken name it is a fresh model with
    /// an id that is never written.
    /// </summary>
    public bool CreateAccount(string username, string passwordHash, out AccountModel account)
    {
        account = new AccountModel();

        // Same case-insensitive check, so "Bob" is refused if "bob" exists.
        if (_usernameIndex.ContainsKey(username))
        {
            return false;
        }

        account.Username = username;
        account.PasswordHash = passwordHash;
        // The file is written before the index entry is added, so if the write throws the name
        // stays free.
        WriteJson(AccountPath(account.AccountId), account);
        _usernameIndex[username] = account.AccountId;

        Console.WriteLine($"[DB] Created account: {username} ({account.AccountId})");
        return true;
    }

    /// <summary>Persist an account (new email, etc.).</summary>
    public void SaveAccount(AccountModel account)
    {
        // Overwrites the whole file chosen by AccountId with this object's current fields.
        WriteJson(AccountPath(account.AccountId), account);
    }

    public void NoteLogin(string accountId)
    {
        // Works on a fresh copy from disk, so only LastLogin changes; other fields are rewritten
        // as they were on disk.
        AccountModel account = ReadJson<AccountModel>(AccountPath(accountId));
        if (account == null)
        {
            return;
        }

        account.LastLogin = DateTime.UtcNow;
        SaveAccount(account);
    }

    /// <summary>
    /// Every account on disk, in no particular order. Reads every account file, so
    /// the support tools shouldn't do it per request.
    /// </summary>
    public IEnumerable<AccountModel> AllAccounts()
    {
        // Each value is an account id. ToList snapshots them so the index can change while the
        // caller is still enumerating; files are read lazily, one per item pulled.
        foreach (string username in _usernameIndex.Values.ToList())
        {
            AccountModel account = ReadJson<AccountModel>(AccountPath(username));
            if (account != null)
            {
                yield return account;
            }
        }
    }

    /// <summary>
    /// Top N across every account. Reads every character off disk, so it's
    /// cached for a minute.
    /// </summary>
    public List<LeaderboardEntry> Leaderboard(LeaderboardKind kind, int count)
    {
        // Only one caller can rebuild at a time; others wait and then reuse the new cache.
        lock (_boardGate)
        {
            // Rebuilds if never built or older than a minute: built 65 seconds ago rebuilds, 30
            // seconds ago reuses.
            if (_board == null || DateTime.UtcNow - _boardAt > TimeSpan.FromMinutes(1))
            {
                var all = new List<LeaderboardEntry>();
                foreach (AccountModel account in AllAccounts())
                {
                    foreach (string charId in account.CharacterIds)
                    {
                        CharacterFullStateDto state = LoadCharacter(account.AccountId, charId);
                        if (state != null)
                        {
                            // Characters whose file is missing or unreadable are left off the
                            // board.
                            all.Add(LeaderboardEntry.From(state));
                        }
                    }
                }
                _board = all;
                _boardAt = DateTime.UtcNow;
            }

            // Sorts a copy so the shared cache keeps no order from one kind to the next.
            var sorted = new List<LeaderboardEntry>(_board);
            sorted.Sort((a, b) => LeaderboardEntry.Compare(kind, a, b));
            // With 8 entries, count 5 returns the first 5, and count 10 returns all 8.
            return sorted.Count > count ? sorted.GetRange(0, count) : sorted;
        }
    }

    // ==================== CHARACTER OPERATIONS ====================

    public List<CharacterSummaryDto> GetCharacterList(string accountId)
    {
        AccountModel account = ReadJson<AccountModel>(AccountPath(accountId));
        if (account == null)
        {
            // An unknown account gives an empty list, not null.
            return new List<CharacterSummaryDto>();
        }

        var summaries = new List<CharacterSummaryDto>();
        foreach (string charId in account.CharacterIds)
        {
            CharacterFullStateDto state = LoadCharacter(accountId, charId);
            if (state != null)
            {
                summaries.Add(new CharacterSummaryDto
                {
                    CharacterId = state.CharacterId,
                    Name = state.Name,
                    Vocation = state.Vocation,
                    Level = state.Level,
                    Appearance = state.Appearance,
                    LastLogin = state.LastSaved,
                });
            }
        }
        return summaries;
    }

    public CharacterFullStateDto LoadCharacter(string accountId, string charId)
    {
        return ReadJson<CharacterFullStateDto>(CharacterPath(accountId, charId));
    }

    public void SaveCharacter(string accountId, CharacterFullStateDto state)
    {
        // Stamps the caller's own object, so the caller sees the new LastSaved too.
        state.LastSaved = DateTime.UtcNow;
        Directory.CreateDirectory(Path.Combine(_charactersDir, accountId));
        WriteJson(CharacterPath(accountId, state.CharacterId), state);
    }

    public bool CreateCharacter(string accountId, string name, VocationId vocation, out CharacterFullStateDto created, byte appearance = 0)
    {
        // Always assigned; on any refusal below it is an empty placeholder that is never saved.
        created = new CharacterFullStateDto();

        AccountModel account = ReadJson<AccountModel>(AccountPath(accountId));
        if (account == null)
        {
            return false;
        }

        // With 5 slots and 5 ids, a sixth is refused.
        if (account.CharacterIds.Count >= account.CharacterSlots)
        {
            return false;
        }

        // Check name uniqueness across this account's characters
        bool nameTaken = account.CharacterIds.Any(id =>
        {
            // Reads every existing character file. Unreadable ones are skipped, so their names
            // don't block, and names need only be unique within this account.
            CharacterFullStateDto c = LoadCharacter(accountId, id);
            return c != null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase);
        });

        if (nameTaken)
        {
            return false;
        }

        created = NewCharacterState(name, vocation, appearance);

        Directory.CreateDirectory(Path.Combine(_charactersDir, accountId));
        // The character file is written before its id is added to the account, so the account
        // never lists an id with no file.
        SaveCharacter(accountId, created);

        account.CharacterIds.Add(created.CharacterId);
        SaveAccount(account);

        Console.WriteLine($"[DB] Created character '{name}' ({created.CharacterId}) for account {accountId}");
        return true;
    }

    /// <summary>Brand-new character state: vocation stats, starter potions and weapon.</summary>
    public static CharacterFullStateDto NewCharacterState(string name, VocationId vocation, byte appearance)
    {
        // Hit points and mana come from the archetype mapped to this vocation.
        Cross_platform.Sim.Content.ArchetypeDef arch = Cross_platform.Sim.Content.Archetypes.Get(
            Cross_platform.Sim.Content.Archetypes.ForVocation(vocation));
        var state = new CharacterFullStateDto
        {
            CharacterId = Guid.NewGuid().ToString(),
            Name = name,
            Vocation = vocation,
            Level = 1,
            CurrentXP = 0,
            // HP / Mana from the vocation's archetype
            MaxHealth = arch.Hp,
            CurrentHealth = arch.Hp,
            MaxMana = arch.Mana,
            CurrentMana = arch.Mana,
            // Starter kit
            PassivePoints = 5,
            Appearance = (byte)(appearance % 12),
        };

        state.HealthPotions = 5;
        state.ManaPotions = 5;
        state.Gold = 0;
        state.PosX = 0f; state.PosY = 2f; state.PosZ = 0f;
        Cross_platform.Sim.Content.ItemDef weapon = Cross_platform.Sim.Content.Items.Get(
            Cross_platform.Sim.Content.Items.StarterWeaponFor(vocation));
        if (weapon != null)
        {
            // Slot 0 gets the vocation's starter weapon, and is left empty if no item definition
            // is found.
            state.EquippedItems[0] = Zone.ToItemDto(weapon, quantity: 1);
        }
        return state;
    }

    // ==================== FILE PATH HELPERS ====================

    private string AccountPath(string accountId) => Path.Combine(_accountsDir, accountId + ".json");
    /// <summary>
    /// Character files sit in a folder named by the account id.
    /// </summary>
    private string CharacterPath(string accountId, string charId) => Path.Combine(_charactersDir, accountId, charId + ".json");

    // ==================== JSON IO HELPERS ====================

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returns null both for a missing file and for any read or parse error, which is logged.
    /// </summary>
    private static T ReadJson<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DB] Error reading {path}: {ex.Message}");
            return null;
        }
    }

    private static void WriteJson<T>(string path, T value)
    {
        // Creates the parent folder first, so a character save can land in an account folder that
        // doesn't exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Serialized with the same indented options the reader uses, then handed to
        // AtomicFile.Write.
        AtomicFile.Write(path, JsonSerializer.Serialize(value, JsonOptions));
    }
}
